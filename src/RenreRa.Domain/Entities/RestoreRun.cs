using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Tracks one restore from a backup run into a target, with an optional safety backup run, status,
/// error text, duration in milliseconds, confirmation text and completion time.
/// </summary>
public class RestoreRun
{
	public long Id { get; set; }
	public long BackupRunId { get; set; }
	public RestoreTarget Target { get; set; }
	public long? SafetyBackupRunId { get; set; }
	public BackupRunStatus Status { get; set; }
	public string? ErrorMessage { get; set; }
	public int? DurationMs { get; set; }
	public string? ConfirmationText { get; set; }
	public DateTime? CompletedAt { get; set; }
	/// <summary>
	/// Set to UTC now when the object is constructed.
	/// </summary>
	public DateTime StartedAt { get; set; } = DateTime.UtcNow;
	public long? CreatedBy { get; set; }
}
