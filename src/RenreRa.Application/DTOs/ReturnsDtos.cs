/*
 * Requests, results and views for sales and purchase returns raised against an existing invoice. A
 * return is created from the original invoice id and per-item quantities, optionally with an
 * idempotency key. Posting returns a voucher number, and cancelling returns a reversal number. The
 * read side returns totals plus item snapshots that reuse one shared line shape for both
 * directions.
 */
namespace RenreRa.Application.DTOs.Returns;

/// <summary>
/// Holds only the item and quantity, with no rate or discount.
/// </summary>
public sealed record ReturnLineInput
{
    public long ItemId { get; init; }
    public decimal Qty { get; init; }
}

public sealed record CreateSalesReturnRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    /// <summary>
    /// OriginalInvoiceId is non-nullable, so an omitted value arrives as 0.
    /// </summary>
    public long OriginalInvoiceId { get; init; }
    public DateOnly ReturnDate { get; init; }
    public string Reason { get; init; } = string.Empty;
    public long? GodownId { get; init; }
    public string? Narration { get; init; }
    /// <summary>
    /// Nullable, so a return can be created with no key at all.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public List<ReturnLineInput> Lines { get; init; } = new();
}

public sealed record CreatePurchaseReturnRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public long OriginalInvoiceId { get; init; }
    public DateOnly ReturnDate { get; init; }
    public string Reason { get; init; } = string.Empty;
    public long? GodownId { get; init; }
    public string? Narration { get; init; }
    public string? IdempotencyKey { get; init; }
    /// <summary>
    /// Lines starts empty, never null, so a request with no lines still deserialises.
    /// </summary>
    public List<ReturnLineInput> Lines { get; init; } = new();
}

/// <summary>
/// The sales and purchase create results name their replay flag differently (Replayed and
/// IdempotentReplay), so callers must read each by its own name.
/// </summary>
public sealed record CreateSalesReturnResult(long Id, bool Replayed);

public sealed record CreatePurchaseReturnResult(long Id, bool IdempotentReplay);

public sealed record PostSalesReturnResult(long ReturnId, string VoucherNumber);

public sealed record PostPurchaseReturnResult(long ReturnId, string VoucherNumber);

public sealed record CancelSalesReturnResult(long ReturnId, string ReversalNumber);

public sealed record CancelPurchaseReturnResult(long ReturnId, string ReversalNumber);

/// <summary>
/// Status is a string here, not the VoucherStatus enum.
/// </summary>
public sealed record SalesReturnDto
{
    public long Id { get; init; }
    public string ReturnNumber { get; init; } = string.Empty;
    public long OriginalInvoiceId { get; init; }
    public string OriginalInvoiceNumber { get; init; } = string.Empty;
    public DateOnly ReturnDate { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public decimal TaxableTotal { get; init; }
    public decimal CgstTotal { get; init; }
    public decimal SgstTotal { get; init; }
    public decimal IgstTotal { get; init; }
    public decimal GrandTotal { get; init; }
}

public sealed record PurchaseReturnDto
{
    public long Id { get; init; }
    public string ReturnNumber { get; init; } = string.Empty;
    public long OriginalInvoiceId { get; init; }
    public string OriginalInvoiceNumber { get; init; } = string.Empty;
    public DateOnly ReturnDate { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public decimal TaxableTotal { get; init; }
    public decimal CgstTotal { get; init; }
    public decimal SgstTotal { get; init; }
    public decimal IgstTotal { get; init; }
    public decimal GrandTotal { get; init; }
}

/// <summary>
/// Snapshot lines carry no GST split, only Qty, Rate, TaxableValue and LineTotal. The same type
/// backs both return views.
/// </summary>
public sealed record InvoiceLineSnapshot(long ItemId, string ItemName, string ItemCode, string UnitShortName, decimal Qty, decimal Rate, decimal TaxableValue, decimal LineTotal);

public sealed record SalesReturnWithItemsDto(SalesReturnDto Return, List<InvoiceLineSnapshot> Items);

public sealed record PurchaseReturnWithItemsDto(PurchaseReturnDto Return, List<InvoiceLineSnapshot> Items);
