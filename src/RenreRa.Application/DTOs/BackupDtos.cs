/*
 * Records for backup configuration, backup and restore run history, the backup dashboard, and the
 * results of running, validating and restoring a backup. BackupConfigDto is the read shape, and
 * UpdateBackupConfigRequest is the init-only write shape with the same five fields. Run records
 * keep file path, size, checksum, duration and CompletedAt nullable, so a run record can exist
 * without them.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Backup;

public sealed record BackupConfigDto(BackupScheduleFrequency ScheduleFrequency, int RetentionCount, string BackupDir, bool EncryptionEnabled, int AlertStaleHours);

public sealed record UpdateBackupConfigRequest
{
    public BackupScheduleFrequency ScheduleFrequency { get; init; }
    public int RetentionCount { get; init; }
    /// <summary>
    /// Defaults to an empty string, not null, when the caller leaves it out.
    /// </summary>
    public string BackupDir { get; init; } = string.Empty;
    public bool EncryptionEnabled { get; init; }
    public int AlertStaleHours { get; init; }
}

public sealed record BackupRunDto(long Id, BackupType BackupType, BackupTriggerType TriggerType, string? FilePath, long? FileSize, string? ChecksumSha256, bool Encrypted, BackupRunStatus Status, string? ErrorMessage, int? DurationMs, BackupValidationStatus ValidationStatus, DateTime StartedAt, DateTime? CompletedAt);

public sealed record RestoreRunDto(long Id, long BackupRunId, RestoreTarget Target, long? SafetyBackupRunId, BackupRunStatus Status, string? ErrorMessage, int? DurationMs, DateTime StartedAt, DateTime? CompletedAt);

public sealed record BackupAlertDto(string Severity, string Message);

/// <summary>
/// LastSuccess, LastFailed and LastRestoreTest are nullable, so the dashboard can be built before
/// any run of that kind exists. Alerts is a mutable List, unlike the read-only lists used
/// elsewhere.
/// </summary>
public sealed record BackupDashboardDto(BackupConfigDto Config, BackupRunDto? LastSuccess, BackupRunDto? LastFailed, RestoreRunDto? LastRestoreTest, int TotalBackups, long TotalSize, bool Writable, List<BackupAlertDto> Alerts);

public sealed record RunBackupResult(long Id, string FilePath, long Size, string Checksum, int DurationMs);

public sealed record ValidateBackupResult(long RestoreRunId, int DurationMs, string Detail);

public sealed record RestoreLiveResult(long RestoreRunId, int DurationMs, long SafetyBackupId);
