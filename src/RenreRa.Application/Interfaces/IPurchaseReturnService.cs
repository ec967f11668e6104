/*
 * Contract for purchase returns: creating, posting, cancelling with a reason, reading one return
 * with its items and listing returns by company, financial year and optional status.
 */
using RenreRa.Application.DTOs.Returns;

namespace RenreRa.Application.Interfaces;

public interface IPurchaseReturnService
{
    Task<CreatePurchaseReturnResult> CreatePurchaseReturnAsync(CreatePurchaseReturnRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostPurchaseReturnResult> PostPurchaseReturnAsync(long returnId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike purchase invoice cancellation, the reason here is a required string.
    /// </summary>
    Task<CancelPurchaseReturnResult> CancelPurchaseReturnAsync(long returnId, long userId, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable result, so callers must handle an absent return.
    /// </summary>
    Task<PurchaseReturnWithItemsDto?> GetPurchaseReturnWithItemsAsync(long returnId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PurchaseReturnDto>> ListPurchaseReturnsAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
}
