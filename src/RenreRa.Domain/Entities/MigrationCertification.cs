using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// One row per certified (or in-progress) source-system migration — a second
/// migration from a different source type adds a second row here rather than
/// overwriting the first. This remains a plain dated log. Not a row of the
/// per-import-batch MigrationBatches table — that's a separate, unrelated
/// concept (one import-run within a single company's migration), whereas this
/// describes whether the whole source-system migration path has itself been tested.
/// </summary>
public class MigrationCertification
{
    public long Id { get; set; }
    public MigrationCertificationSourceSystem SourceSystem { get; set; }
    public MigrationSupportLevel SupportLevel { get; set; }
    /// <summary>
    /// The status shows how far testing of this path has gone.
    /// </summary>
    public MigrationCertificationStatus CertificationStatus { get; set; }
    public string? TestDatasetDescription { get; set; }
    public string? ReconciliationResult { get; set; }
    public int? MigrationDurationMs { get; set; }
    /// <summary>
    /// Error and warning counts come from the test run, not from a customer migration.
    /// </summary>
    public int ErrorsCount { get; set; }
    public int WarningsCount { get; set; }
    public string? KnownLimitations { get; set; }
    /// <summary>
    /// Free text saying what data the source path cannot carry over.
    /// </summary>
    public string? DataLossAssessment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? TestedAt { get; set; }
    public long? TestedBy { get; set; }
}
