/*
 * Shapes for creating, posting, cancelling and reading sales and purchase invoices. A create
 * request carries header fields and a list of lines of item, quantity, rate and discount, plus an
 * optional idempotency key. Its result says whether an existing invoice was returned. Posting
 * takes an optional amount settled at once and the ledger it goes to, and returns a voucher
 * number. Cancelling returns a reversal number. The read DTOs return invoice totals and per-line
 * tax amounts, with sales lines also carrying rates and HSN/SAC.
 */
namespace RenreRa.Application.DTOs.SalesPurchase;

/// <summary>
/// DiscountAmount is an amount, not a percentage; when omitted it is 0, and so are Qty and Rate.
/// </summary>
public sealed record InvoiceLineInput
{
    public long ItemId { get; init; }
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal DiscountAmount { get; init; }
}

public sealed record CreateSalesInvoiceRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public DateOnly InvoiceDate { get; init; }
    // Null falls back to the company's default (walk-in) customer.
    public long? CustomerLedgerId { get; init; }
    public long? GodownId { get; init; }
    public long? PaymentTermId { get; init; }
    /// <summary>
    /// DueDate and PaymentTermId are both optional and independent in the request.
    /// </summary>
    public DateOnly? DueDate { get; init; }
    public string? Narration { get; init; }
    /// <summary>
    /// TCS applies only on the sales side; the purchase request has no TCS member.
    /// </summary>
    public long? TcsCategoryId { get; init; }
    /// <summary>
    /// Nullable; without a key, there is no way to recognise a repeated request through this field.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public List<InvoiceLineInput> Lines { get; init; } = new();
}

public sealed record CreatePurchaseInvoiceRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public DateOnly InvoiceDate { get; init; }
    /// <summary>
    /// Unlike CustomerLedgerId, the supplier is non-nullable, so an omitted value is 0 rather than
    /// a fallback.
    /// </summary>
    public long SupplierLedgerId { get; init; }
    public string? SupplierInvoiceNumber { get; init; }
    public long? GodownId { get; init; }
    public long? PaymentTermId { get; init; }
    public DateOnly? DueDate { get; init; }
    public string? Narration { get; init; }
    public string? IdempotencyKey { get; init; }
    public List<InvoiceLineInput> Lines { get; init; } = new();
}

/// <summary>
/// The sales result calls its replay flag AlreadyExisted, while the purchase result calls it
/// Replayed.
/// </summary>
public sealed record CreateSalesInvoiceResult(long Id, bool AlreadyExisted);

public sealed record CreatePurchaseInvoiceResult(long Id, bool Replayed);

public sealed record PostSalesInvoiceOptions
{
    /// <summary>
    /// Defaults to 0, so posting without options records nothing received; PaymentLedgerId is
    /// nullable to go with that.
    /// </summary>
    public decimal AmountReceived { get; init; }
    public long? PaymentLedgerId { get; init; }
}

public sealed record PostPurchaseInvoiceOptions
{
    /// <summary>
    /// Defaults to 0, so posting without options records nothing paid.
    /// </summary>
    public decimal AmountPaid { get; init; }
    public long? PaymentLedgerId { get; init; }
}

public sealed record PostSalesInvoiceResult(long InvoiceId, string VoucherNumber);

public sealed record PostPurchaseInvoiceResult(long InvoiceId, string VoucherNumber);

/// <summary>
/// ReversalNumber is the number of the reversing document, distinct from the invoice's own number.
/// </summary>
public sealed record CancelSalesInvoiceResult(long InvoiceId, string ReversalNumber);

public sealed record CancelPurchaseInvoiceResult(long InvoiceId, string ReversalNumber);

// Status is the VoucherStatus name in lower case ("draft", "posted", ...).
public sealed record SalesInvoiceDto
{
    public long Id { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateOnly InvoiceDate { get; init; }
    public DateOnly? DueDate { get; init; }
    public string? PlaceOfSupplyStateCode { get; init; }
    public long CustomerLedgerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerCode { get; init; } = string.Empty;
    public string? CustomerGstin { get; init; }
    public string? CustomerAddress { get; init; }
    public string? CustomerCity { get; init; }
    public string? CustomerState { get; init; }
    public string? CustomerPincode { get; init; }
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Totals are stored as separate decimals; the record does not compute GrandTotal from the
    /// other totals.
    /// </summary>
    public decimal Subtotal { get; init; }
    public decimal DiscountTotal { get; init; }
    public decimal TaxableTotal { get; init; }
    public decimal CgstTotal { get; init; }
    public decimal SgstTotal { get; init; }
    public decimal IgstTotal { get; init; }
    public decimal RoundOff { get; init; }
    public decimal GrandTotal { get; init; }
    public decimal TcsAmount { get; init; }
    public decimal AmountReceived { get; init; }
    public string? Narration { get; init; }
}

public sealed record SalesInvoiceItemDto
{
    public long ItemId { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public string ItemCode { get; init; } = string.Empty;
    public string UnitShortName { get; init; } = string.Empty;
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal TaxableValue { get; init; }
    public decimal CgstAmount { get; init; }
    public decimal SgstAmount { get; init; }
    public decimal IgstAmount { get; init; }
    public decimal LineTotal { get; init; }
    public string? HsnSac { get; init; }
    /// <summary>
    /// Line rates come back alongside the amounts, so a printout can show both.
    /// </summary>
    public decimal CgstRate { get; init; }
    public decimal SgstRate { get; init; }
    public decimal IgstRate { get; init; }
}

public sealed record SalesInvoiceWithItemsDto(SalesInvoiceDto Invoice, List<SalesInvoiceItemDto> Items);

/// <summary>
/// Carries fewer party fields than SalesInvoiceDto: no due date, place of supply or address
/// details.
/// </summary>
public sealed record PurchaseInvoiceDto
{
    public long Id { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public string? SupplierInvoiceNumber { get; init; }
    public DateOnly InvoiceDate { get; init; }
    public long SupplierLedgerId { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public string SupplierCode { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public decimal Subtotal { get; init; }
    public decimal DiscountTotal { get; init; }
    public decimal TaxableTotal { get; init; }
    public decimal CgstTotal { get; init; }
    public decimal SgstTotal { get; init; }
    public decimal IgstTotal { get; init; }
    public decimal RoundOff { get; init; }
    public decimal GrandTotal { get; init; }
    public decimal AmountPaid { get; init; }
    public string? Narration { get; init; }
}

/// <summary>
/// Unlike sales lines, purchase lines carry no HSN/SAC code or tax rates.
/// </summary>
public sealed record PurchaseInvoiceItemDto
{
    public long ItemId { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public string ItemCode { get; init; } = string.Empty;
    public string UnitShortName { get; init; } = string.Empty;
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal TaxableValue { get; init; }
    public decimal CgstAmount { get; init; }
    public decimal SgstAmount { get; init; }
    public decimal IgstAmount { get; init; }
    public decimal LineTotal { get; init; }
}

public sealed record PurchaseInvoiceWithItemsDto(PurchaseInvoiceDto Invoice, List<PurchaseInvoiceItemDto> Items);
