/*
 * Enums and positional records that carry analytics and MIS report results: customer, supplier and
 * item analytics rows, profitability rows, expense analysis, period summaries, cash and funds
 * flow, and dashboard comparisons. Every type is an immutable record with value equality, built
 * through its primary constructor. ProfitabilityRowDto is the only one that derives a value of its
 * own.
 */
namespace RenreRa.Application.DTOs.Analytics;

/// <summary>
/// The members have no explicit values, so they take 0 to 3 in declaration order; reordering them
/// changes any numeric value already stored or serialized.
/// </summary>
public enum ProfitabilityGroupBy
{
    Item,
    Category,
    Customer,
    Invoice
}

/// <summary>
/// As with ProfitabilityGroupBy, the members take 0, 1 and 2 in declaration order.
/// </summary>
public enum ItemMovement
{
    Fast,
    Slow,
    NonMoving
}

public sealed record TopProductDto(string Name, decimal Value);

public sealed record CustomerAnalyticsRowDto(long CustomerLedgerId, string CustomerName, decimal TotalSales, int InvoiceCount, decimal AverageInvoiceValue, decimal Outstanding, DateOnly LastTransactionDate, decimal Margin, IReadOnlyList<TopProductDto> TopProducts);

public sealed record SupplierAnalyticsRowDto(long SupplierLedgerId, string SupplierName, decimal TotalPurchase, int BillCount, decimal AverageBillValue, decimal Outstanding, DateOnly LastTransactionDate, IReadOnlyList<TopProductDto> TopProducts);

public sealed record ItemAnalyticsRowDto(long ItemId, string Code, string Name, decimal OpeningQty, decimal PurchaseQty, decimal PurchaseValue, decimal SalesQty, decimal SalesValue, decimal SalesReturnQty, decimal SalesReturnValue, decimal PurchaseReturnQty, decimal PurchaseReturnValue, decimal ClosingQty, decimal ClosingValue, decimal Cogs, decimal GrossProfit, int Transactions, ItemMovement Movement, decimal? MarginPct);

public sealed record ProfitabilityRowDto(long Id, string Name, decimal Revenue, decimal Cost)
{
    /// <summary>
    /// Computed on every read and never stored. For example, Revenue 1500 and Cost 1200 give 300,
    /// and Cost 1800 gives -300. Because it is a body property, record equality and deconstruction
    /// use only Id, Name, Revenue and Cost, and a with-expression that changes Cost also changes
    /// Profit.
    /// </summary>
    public decimal Profit => Revenue - Cost;
}

public sealed record ExpenseByLedgerDto(long LedgerId, string LedgerName, string GroupName, decimal Amount);

/// <summary>Month is "yyyy-MM".</summary>
public sealed record ExpenseMonthlyTrendDto(string Month, decimal Amount);

public sealed record ExpenseAnalysisDto(IReadOnlyList<ExpenseByLedgerDto> ByLedger, IReadOnlyList<ExpenseMonthlyTrendDto> MonthlyTrend, decimal Total);

public sealed record PeriodSummaryDto(decimal Sales, decimal Purchases, decimal GrossProfit, decimal Opex, decimal NetProfit);

public sealed record MonthlyBusinessSummaryDto(string Month, PeriodSummaryDto Current, PeriodSummaryDto PreviousMonth, PeriodSummaryDto PreviousYear, decimal ReceivablesOutstanding, decimal PayablesOutstanding);

public sealed record CashFlowDto(decimal Operating, decimal Investing, decimal Financing, decimal NetChange);

public sealed record FundsFlowBucketDto(string Name, decimal Amount, bool IsSource);

public sealed record FundsFlowDto(IReadOnlyList<FundsFlowBucketDto> Sources, IReadOnlyList<FundsFlowBucketDto> Applications, decimal NetChange);

/// <summary>ChangePct is null when the previous value is zero and the current one is not.</summary>
public sealed record ComparisonDto(decimal Current, decimal Previous, decimal Change, decimal? ChangePct);

/// <summary>
/// Carries the current and previous date windows beside the three ComparisonDto values, so a reader
/// can tell which periods Current and Previous cover.
/// </summary>
public sealed record MisDashboardDto(ComparisonDto Sales, ComparisonDto GrossProfit, ComparisonDto NetProfit, decimal Receivables, decimal Payables, decimal Cash, decimal Bank, decimal InventoryValue, decimal GstLiability, DateOnly FromDate, DateOnly ToDate, DateOnly PreviousFromDate, DateOnly PreviousToDate);
