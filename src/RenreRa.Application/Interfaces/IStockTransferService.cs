/*
 * Declares stock transfer operations: create, post, cancel with an optional reason, list by
 * company, financial year and optional status, and fetch one with its lines. Create and post
 * return result records, cancel returns nothing, and every change carries the acting user's id.
 */
using RenreRa.Application.DTOs.Inventory;

namespace RenreRa.Application.Interfaces;

public interface IStockTransferService
{
    Task<CreateStockTransferResult> CreateStockTransferAsync(CreateStockTransferRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostStockTransferResult> PostStockTransferAsync(long transferId, long userId, CancellationToken cancellationToken = default);
    Task CancelStockTransferAsync(long transferId, long userId, string? reason, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StockTransferDto>> ListStockTransfersAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
    Task<StockTransferWithItemsDto?> GetStockTransferWithItemsAsync(long transferId, CancellationToken cancellationToken = default);
}
