/*
 * Contract for database backups: reading and updating the backup settings, running a backup on
 * demand or only when one is due, validating, restoring, deleting and listing runs, and a
 * dashboard summary. Runs are addressed by their backup run id.
 */
using RenreRa.Application.DTOs.Backup;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IBackupService
{
    Task<BackupConfigDto> GetConfigAsync(CancellationToken cancellationToken = default);
    Task UpdateConfigAsync(UpdateBackupConfigRequest request, long? userId, CancellationToken cancellationToken = default);
    string GetDatabaseName();
    Task<RunBackupResult> RunBackupAsync(BackupType backupType, BackupTriggerType triggerType, long? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result type is nullable, so callers must handle a call that runs no backup.
    /// </summary>
    Task<RunBackupResult?> CheckAndRunIfDueAsync(CancellationToken cancellationToken = default);
    Task<ValidateBackupResult> ValidateBackupAsync(long backupRunId, long? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A live restore needs a confirmationText along with the run id, and no other member here asks
    /// for one.
    /// </summary>
    Task<RestoreLiveResult> RestoreLiveAsync(long backupRunId, long? userId, string confirmationText, CancellationToken cancellationToken = default);
    Task DeleteBackupAsync(long backupRunId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BackupRunDto>> ListBackupsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RestoreRunDto>> ListRestoresAsync(CancellationToken cancellationToken = default);
    Task<BackupRunDto?> GetBackupAsync(long backupRunId, CancellationToken cancellationToken = default);
    Task<BackupDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
}
