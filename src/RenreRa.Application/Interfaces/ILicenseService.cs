/*
 * Contract for the local license lifecycle: activating with a key, reading status, checking in
 * with the server, suspending, revoking or reinstating, and checking access to a feature by its
 * key. Most calls return a LicenseStatusResult.
 */
using RenreRa.Application.DTOs.Licensing;

namespace RenreRa.Application.Interfaces;

public interface ILicenseService
{
    Task<LicenseStatusResult> ActivateLicenseAsync(string licenseKey, long? userId, CancellationToken cancellationToken = default);
    Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The force flag is passed to the check-in.
    /// </summary>
    Task<LicenseStatusResult> CheckInWithServerAsync(bool force, CancellationToken cancellationToken = default);
    /// <summary>
    /// Suspend and revoke need a reason string and return no status.
    /// </summary>
    Task SuspendLicenseAsync(string reason, long? userId, CancellationToken cancellationToken = default);
    Task RevokeLicenseAsync(string reason, long? userId, CancellationToken cancellationToken = default);
    Task<LicenseStatusResult> ReinstateLicenseAsync(long? userId, CancellationToken cancellationToken = default);
    Task<FeatureAccessResult> CheckFeatureAccessAsync(string featureKey, CancellationToken cancellationToken = default);
}
