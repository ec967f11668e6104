/*
 * Declares the sales invoice operations: create one from a request, post it with options, cancel
 * it with a reason, fetch one with its lines, and list a company's invoices for one financial year
 * by an optional status. Create, post and cancel each take the acting user's id and return a
 * result record.
 */
using RenreRa.Application.DTOs.SalesPurchase;

namespace RenreRa.Application.Interfaces;

public interface ISalesInvoiceService
{
    Task<CreateSalesInvoiceResult> CreateSalesInvoiceAsync(CreateSalesInvoiceRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostSalesInvoiceResult> PostSalesInvoiceAsync(long invoiceId, long userId, PostSalesInvoiceOptions options, CancellationToken cancellationToken = default);
    Task<CancelSalesInvoiceResult> CancelSalesInvoiceAsync(long invoiceId, long userId, string reason, CancellationToken cancellationToken = default);
    Task<SalesInvoiceWithItemsDto?> GetSalesInvoiceWithItemsAsync(long invoiceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SalesInvoiceDto>> ListSalesInvoicesAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
}
