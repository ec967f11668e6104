/*
 * Contract for calls to a remote license server: fetching its public keys, and activating and
 * validating a license with request and response records.
 */
using RenreRa.Application.DTOs.Licensing;

namespace RenreRa.Application.Interfaces;

public interface ILicenseServerClient
{
    Task<IReadOnlyList<LicenseServerPublicKey>> GetPublicKeysAsync(CancellationToken cancellationToken = default);
    Task<LicenseServerActivateResponse> ActivateAsync(ActivateLicenseServerRequest request, CancellationToken cancellationToken = default);
    Task<LicenseServerValidateResponse> ValidateAsync(ValidateLicenseServerRequest request, CancellationToken cancellationToken = default);
}
