/*
 * Declares sales return operations in the same create, post, cancel and read shape as sales
 * invoices. Posting here takes no options and the cancel reason may be null. Each writing call
 * carries the acting user's id.
 */
using RenreRa.Application.DTOs.Returns;

namespace RenreRa.Application.Interfaces;

public interface ISalesReturnService
{
    Task<CreateSalesReturnResult> CreateSalesReturnAsync(CreateSalesReturnRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostSalesReturnResult> PostSalesReturnAsync(long returnId, long userId, CancellationToken cancellationToken = default);
    Task<CancelSalesReturnResult> CancelSalesReturnAsync(long returnId, long userId, string? reason, CancellationToken cancellationToken = default);
    Task<SalesReturnWithItemsDto?> GetSalesReturnWithItemsAsync(long returnId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SalesReturnDto>> ListSalesReturnsAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
}
