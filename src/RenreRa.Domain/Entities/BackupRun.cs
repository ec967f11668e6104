using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Permanent audit history of every backup. Backup files may be pruned
/// by the retention policy, but these rows are kept so history
/// ("was there a backup on Tuesday?") is never lost.
/// </summary>
public class BackupRun
{
    public long Id { get; set; }
    public BackupType BackupType { get; set; }
    public BackupTriggerType TriggerType { get; set; }
    public string? FilePath { get; set; }
    /// <summary>
    /// File size and checksum stay null when a run fails before a file is written.
    /// </summary>
    public long? FileSize { get; set; }
    public string? ChecksumSha256 { get; set; }
    public bool Encrypted { get; set; }
    public BackupRunStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public int? DurationMs { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, not when it is saved.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Validation is tracked apart from Status, so a run can finish and still fail validation.
    /// </summary>
    public BackupValidationStatus ValidationStatus { get; set; }
    public string? ValidationDetail { get; set; }
    public DateTime? ValidatedAt { get; set; }

    public long? CreatedBy { get; set; }
}
