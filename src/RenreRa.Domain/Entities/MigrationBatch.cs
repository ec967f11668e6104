/*
 * Tracks one import run for a company and financial year. It records the entity type, a source
 * system defaulting to "csv", the file hash, mapping and raw data, plus status and per-record
 * outcome counts.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class MigrationBatch
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    public string SourceSystem { get; set; } = "csv";
    public MigrationEntityType EntityType { get; set; }
    public string? FileHash { get; set; }
    public string? Mapping { get; set; }
    public string? RawData { get; set; }
    public MigrationBatchStatus Status { get; set; }
    /// <summary>
    /// All four record counts start at zero on a new instance.
    /// </summary>
    public int TotalRecords { get; set; }
    public int SuccessfulRecords { get; set; }
    public int FailedRecords { get; set; }
    public int WarningRecords { get; set; }
    /// <summary>
    /// StartedAt is set to UTC now when the object is constructed, while CompletedAt and
    /// RolledBackAt stay null until assigned.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public DateTime? RolledBackAt { get; set; }
    public long? CreatedBy { get; set; }
}
