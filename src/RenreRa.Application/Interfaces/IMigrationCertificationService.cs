/*
 * Contract for reading all migration certifications and running a CSV validation suite on behalf
 * of an optional user.
 */
using RenreRa.Application.DTOs.Migration;

namespace RenreRa.Application.Interfaces;

public interface IMigrationCertificationService
{
    Task<IReadOnlyList<MigrationCertificationDto>> GetAllCertificationsAsync(CancellationToken cancellationToken = default);
    Task<RunCsvValidationResult> RunCsvValidationSuiteAsync(long? userId, CancellationToken cancellationToken = default);
}
