/*
 * Backup and restore states. Enum properties without a converter of their own are stored by
 * FinanceDbContext as text of up to 20 characters.
 */
namespace RenreRa.Domain.Enums;

public enum BackupType { FullDatabase, SafetyBackup }

public enum BackupTriggerType { Manual, Scheduled }

public enum BackupScheduleFrequency { Manual, Daily, Weekly, Monthly }

public enum BackupRunStatus { Running, Success, Failed }

/// <summary>Pending until a validation has run.</summary>
public enum BackupValidationStatus { Pending, Success, Failed }

public enum RestoreTarget { LabRestore, LiveRestore }
