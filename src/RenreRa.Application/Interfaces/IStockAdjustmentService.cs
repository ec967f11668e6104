/*
 * Declares stock adjustment operations: create from a request, post, cancel with a required
 * reason, list a company's adjustments for a financial year by optional status, and fetch one with
 * its lines. Cancelling returns no result record, unlike creating and posting.
 */
using RenreRa.Application.DTOs.Inventory;

namespace RenreRa.Application.Interfaces;

public interface IStockAdjustmentService
{
    Task<CreateStockAdjustmentResult> CreateStockAdjustmentAsync(CreateStockAdjustmentRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostStockAdjustmentResult> PostStockAdjustmentAsync(long adjustmentId, long userId, CancellationToken cancellationToken = default);
    Task CancelStockAdjustmentAsync(long adjustmentId, long userId, string reason, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StockAdjustmentDto>> ListStockAdjustmentsAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
    Task<StockAdjustmentWithItemsDto?> GetStockAdjustmentWithItemsAsync(long adjustmentId, CancellationToken cancellationToken = default);
}
