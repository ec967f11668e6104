/*
 * Read-only rows for reports: year-close diagnostics, the day book, bank book, sales and purchase
 * registers, item-wise profit, stock valuation, stock summary, godown stock, the stock ledger and
 * cost-centre totals. Each record is a flat positional row with names copied in beside ids, so a
 * grid can render it directly. Stock records pair quantities with values and average rates, and
 * the stock ledger carries a running quantity from an opening to a closing figure.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Reporting;

// Year close is refused while any Critical problem remains.
public enum DiagnosticImpact
{
    /// <summary>
    /// Warning is the zero value, so a defaulted DiagnosticImpact is Warning rather than Critical.
    /// </summary>
    Warning,
    Critical
}

/// <summary>
/// Remediation is a required string, so every problem carries advice beside its detail.
/// </summary>
public sealed record DiagnosticProblemDto(string Problem, string Detail, DiagnosticImpact Impact, string Remediation);

/// <summary>
/// One row per entry line: the voucher's number, narration, status, type and creator are repeated
/// on each of its lines.
/// </summary>
public sealed record DayBookLineDto(DateOnly VoucherDate, BalanceType EntryType, decimal Amount, string? Narration, long VoucherId, string? VoucherNumber, string? VoucherNarration, VoucherStatus Status, string VoucherTypeName, string VoucherTypeCode, string LedgerName, string? CreatedByName);

/// <summary>
/// StatementBalance and Difference are both nullable, so the book can be shown without a bank
/// statement figure.
/// </summary>
public sealed record BankBookDto(LedgerReportDto Ledger, decimal? StatementBalance, decimal? Difference);

/// <summary>
/// Outstanding sits beside three settlement figures: Allocated, Credited and AmountReceived.
/// </summary>
public sealed record SalesRegisterRowDto(long Id, string InvoiceNumber, DateOnly InvoiceDate, VoucherStatus Status, decimal TaxableTotal, decimal CgstTotal, decimal SgstTotal, decimal IgstTotal, decimal GrandTotal, string CustomerName, string? CustomerGstin, decimal Allocated, decimal Credited, decimal AmountReceived, decimal Outstanding);

public sealed record PurchaseRegisterRowDto(long Id, string InvoiceNumber, string? SupplierInvoiceNumber, DateOnly InvoiceDate, VoucherStatus Status, decimal TaxableTotal, decimal CgstTotal, decimal SgstTotal, decimal IgstTotal, decimal GrandTotal, decimal AmountPaid, decimal Allocated, decimal Debited, string SupplierName, string? SupplierGstin);

// Cogs is the net cost drawn from stock layers for the period (sales consumption less Return layers).
public sealed record ItemWiseReportRowDto(long ItemId, string Code, string Name, decimal OpeningQty, decimal PurchaseQty, decimal PurchaseValue, decimal SalesQty, decimal SalesValue, decimal SalesReturnQty, decimal SalesReturnValue, decimal PurchaseReturnQty, decimal PurchaseReturnValue, decimal ClosingQty, decimal ClosingValue, decimal Cogs, decimal GrossProfit);

/// <summary>
/// AvgRate is reported with Qty and Value.
/// </summary>
public sealed record StockValuationRowDto(long ItemId, string Code, string Name, decimal Qty, decimal Value, decimal AvgRate);

public sealed record StockValuationReportDto(StockValuationMethod Method, IReadOnlyList<StockValuationRowDto> Rows);

/// <summary>
/// Qty and ValuationQty are separate fields, so the counted quantity and the quantity behind Value
/// can differ.
/// </summary>
public sealed record StockSummaryRowDto(long ItemId, string Code, string Name, string UnitShortName, decimal Qty, decimal ValuationQty, decimal Value, decimal AvgRate);

public sealed record GodownStockRowDto(long GodownId, string GodownName, long ItemId, string ItemCode, string ItemName, string UnitShortName, decimal Qty);

/// <summary>
/// Each movement carries both QtyIn and QtyOut plus RunningQty. For example, an opening of 10
/// followed by 5 in and then 3 out gives running quantities of 15 and 12.
/// </summary>
public sealed record StockLedgerMovementDto(DateOnly TxnDate, StockTxnType TxnType, decimal QtyIn, decimal QtyOut, decimal? Rate, string? GodownName, string? ReferenceType, long? ReferenceId, decimal RunningQty);

public sealed record StockLedgerReportDto(long ItemId, string ItemCode, string ItemName, decimal OpeningQty, IReadOnlyList<StockLedgerMovementDto> Movements, decimal ClosingQty);

/// <summary>
/// Net is carried as its own field with Income and Expense.
/// </summary>
public sealed record CostCentreReportRowDto(long CostCentreId, string Name, decimal Income, decimal Expense, decimal Net);
