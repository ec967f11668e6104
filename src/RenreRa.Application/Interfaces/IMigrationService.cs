/*
 * Contract for migrating data in batches: getting the field spec for an entity type, staging a
 * batch, then validating, previewing, listing, committing or rolling back batches by batch id, and
 * reconciling against source totals.
 */
using RenreRa.Application.DTOs.Migration;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IMigrationService
{
    /// <summary>
    /// Returns the spec synchronously for the given MigrationEntityType.
    /// </summary>
    MigrationEntitySpec GetEntitySpec(MigrationEntityType entityType);
    Task<StageBatchResult> StageBatchAsync(StageMigrationBatchRequest request, long? userId, CancellationToken cancellationToken = default);
    Task<ValidateBatchResult> ValidateBatchAsync(long batchId, CancellationToken cancellationToken = default);
    Task<BatchPreviewDto?> GetBatchPreviewAsync(long batchId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MigrationBatchDto>> ListBatchesAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// skipErrorRows has no default, so callers must choose whether to commit a batch that has
    /// error rows.
    /// </summary>
    Task<CommitBatchResult> CommitBatchAsync(long batchId, long? userId, bool skipErrorRows, CancellationToken cancellationToken = default);
    Task RollbackBatchAsync(long batchId, long? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reconciliation compares a company and financial year against SourceTotals supplied by the
    /// caller.
    /// </summary>
    Task<IReadOnlyList<ReconciliationRowDto>> GetReconciliationAsync(long companyId, long financialYearId, SourceTotals sourceTotals, CancellationToken cancellationToken = default);
}
