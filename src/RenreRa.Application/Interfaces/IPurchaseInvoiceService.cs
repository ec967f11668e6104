/*
 * Contract for purchase invoices: creating, posting with options, cancelling with an optional
 * reason, reading one invoice with its items and listing invoices by company, financial year and
 * optional status.
 */
using RenreRa.Application.DTOs.SalesPurchase;

namespace RenreRa.Application.Interfaces;

public interface IPurchaseInvoiceService
{
    Task<CreatePurchaseInvoiceResult> CreatePurchaseInvoiceAsync(CreatePurchaseInvoiceRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostPurchaseInvoiceResult> PostPurchaseInvoiceAsync(long invoiceId, long userId, PostPurchaseInvoiceOptions options, CancellationToken cancellationToken = default);
    Task<CancelPurchaseInvoiceResult> CancelPurchaseInvoiceAsync(long invoiceId, long userId, string? reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable result, so callers must handle an absent invoice.
    /// </summary>
    Task<PurchaseInvoiceWithItemsDto?> GetPurchaseInvoiceWithItemsAsync(long invoiceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PurchaseInvoiceDto>> ListPurchaseInvoicesAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default);
}
