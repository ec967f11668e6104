/*
 * Shapes for importing data from CSV in batches and for checking the result. A batch is staged
 * from raw CSV text plus a column mapping. It is then validated and committed, each step reporting
 * counts. Rows keep their parsed data, match and validation state and per-field messages. Separate
 * records carry source-system totals and certification results, where reconciliation checks and
 * known limitations are stored as JSON.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Migration;

/// <summary>
/// Both arrays are required constructor arguments; as positional-record members they compare by
/// array reference, not by contents.
/// </summary>
public sealed record MigrationEntitySpec(string[] Required, string[] Optional);

/// <summary>
/// The whole file travels as one CsvText string; Mapping starts as an empty dictionary, never null.
/// </summary>
public sealed record StageMigrationBatchRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public MigrationEntityType EntityType { get; init; }
    public string CsvText { get; init; } = string.Empty;
    public Dictionary<string, string> Mapping { get; init; } = new();
}

/// <summary>
/// Headers is returned alongside the new BatchId so a caller can build or check the Mapping against
/// the file's own columns.
/// </summary>
public sealed record StageBatchResult(long BatchId, int TotalRows, IReadOnlyList<string> Headers);

public sealed record ValidateBatchResult(int TotalRows, int Successful, int Failed, int WarningCount);

/// <summary>
/// Reports this commit's counts next to running totals for the batch. For example, 40 committed now
/// against an earlier 60 gives Committed 40 and TotalCommitted 100 when TotalRows is 100.
/// </summary>
public sealed record CommitBatchResult(int Committed, int FailedNow, int TotalCommitted, int TotalRows);

// Stored as JSON in MigrationRow.Errors / Warnings.
public sealed record FieldMessage(string Field, string Message);

public sealed record MigrationBatchDto(long Id, long CompanyId, long FinancialYearId, MigrationEntityType EntityType, string SourceSystem, string? FileHash, MigrationBatchStatus Status, int TotalRecords, int SuccessfulRecords, int FailedRecords, int WarningRecords, DateTime StartedAt, DateTime? CompletedAt, DateTime? RolledBackAt);

/// <summary>
/// Data holds the row as string pairs. Errors and Warnings are lists of FieldMessage, so one row
/// can carry several messages per field.
/// </summary>
public sealed record MigrationRowDto(long Id, int RowNo, Dictionary<string, string> Data, MigrationRowMatchStatus MatchStatus, long? MatchedEntityId, MigrationRowValidationStatus ValidationStatus, List<FieldMessage> Errors, List<FieldMessage> Warnings, long? CommittedEntityId, long? CommittedVoucherId);

public sealed record BatchPreviewDto(MigrationBatchDto Batch, List<MigrationRowDto> Rows);

/// <summary>
/// Every figure is nullable, so a caller can supply only the totals it has.
/// </summary>
public sealed record SourceTotals
{
    /// <summary>
    /// When a figure is left null here, the matching ReconciliationRowDto gets a null Difference.
    /// For example, a source of 1000.00 against a system value of 1050.00 gives a Difference of
    /// 50.00.
    /// </summary>
    public decimal? TrialBalanceDebit { get; init; }
    public decimal? TrialBalanceCredit { get; init; }
    public decimal? Receivables { get; init; }
    public decimal? Payables { get; init; }
}

// Difference is system minus source; null when no source figure was given.
public sealed record ReconciliationRowDto(string Metric, decimal? SourceValue, decimal SystemValue, decimal? Difference);

// Stored as JSON in MigrationCertification.ReconciliationResult / KnownLimitations.
public sealed record ReconciliationCheckDto(string Check, string Expected, string? Actual, bool Matched);

/// <summary>
/// Five required strings per limitation; none is nullable.
/// </summary>
public sealed record KnownLimitationDto(string Limitation, string Reason, string Workaround, string DataLossRisk, string Mitigation);

/// <summary>
/// Reconciliation and KnownLimitations are nullable lists, so an untested certification can carry
/// neither.
/// </summary>
public sealed record MigrationCertificationDto(long Id, MigrationCertificationSourceSystem SourceSystem, MigrationSupportLevel SupportLevel, MigrationCertificationStatus CertificationStatus, string? TestDatasetDescription, List<ReconciliationCheckDto>? Reconciliation, int? MigrationDurationMs, int ErrorsCount, int WarningsCount, List<KnownLimitationDto>? KnownLimitations, string? DataLossAssessment, DateTime? TestedAt);

/// <summary>
/// DurationMs is an int in milliseconds.
/// </summary>
public sealed record RunCsvValidationResult(long CompanyId, long FinancialYearId, MigrationCertificationStatus CertificationStatus, int DurationMs, List<ReconciliationCheckDto> Reconciliation, int ErrorsCount, int WarningsCount);
