using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Backup settings — always exactly one row (Id defaults to 1), since
/// backup config is genuinely global rather than per-company/branch — there
/// is exactly one database and one backup location for a whole installation.
/// </summary>
public class BackupConfig
{
    /// <summary>
    /// The byte key holds this single row; saving one with another Id would create a second config.
    /// </summary>
    public byte Id { get; set; } = 1;
    public BackupScheduleFrequency ScheduleFrequency { get; set; }
    /// <summary>
    /// The number of backup files kept before pruning; the default is 7.
    /// </summary>
    public int RetentionCount { get; set; } = 7;
    public string BackupDir { get; set; } = string.Empty;
    public bool EncryptionEnabled { get; set; }
    /// <summary>
    /// After 48 hours without a backup, by default, the last one is counted as stale.
    /// </summary>
    public int AlertStaleHours { get; set; } = 48;

    public long? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
