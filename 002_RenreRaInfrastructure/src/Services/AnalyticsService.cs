using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class AnalyticsService : IAnalyticsService
{
    private readonly FinanceDbContext _dbContext;
    private readonly IOutstandingService _outstanding;
    private readonly IValuationService _valuation;
    private readonly IAccountingReportService _accountingReports;
    private readonly IReportingService _reporting;

    public AnalyticsService(
        FinanceDbContext dbContext,
        IOutstandingService outstanding,
        IValuationService valuation,
        IAccountingReportService accountingReports,
        IReportingService reporting)
    {
        _dbContext = dbContext;
        _outstanding = outstanding;
        _valuation = valuation;
        _accountingReports = accountingReports;
        _reporting = reporting;
    }

    /// <summary>
    /// Returns null when the previous value is zero and the current one is not, because the growth
    /// is undefined. Both zero counts as no change (0). Otherwise the result is rounded to 2
    /// places: 150 against 120 gives 25.00, and 90 against 120 gives -25.00.
    /// </summary>
    private static decimal? PctChange(decimal current, decimal previous)
    {
        if (previous == 0m) return current == 0m ? 0m : null;
        return Math.Round((current - previous) / previous * 100m, 2);
    }

    public async Task<IReadOnlyList<CustomerAnalyticsRowDto>> GetCustomerAnalyticsAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate?.ToDateTime(TimeOnly.MinValue);
        // TimeOnly.MaxValue makes the upper bound include the whole of toDate, not just its
        // midnight.
        var toDt = toDate?.ToDateTime(TimeOnly.MaxValue);

        var trialBalance = await _accountingReports.GetTrialBalanceAsync(companyId, financialYearId, cancellationToken);
        // ToDictionary throws if the trial balance repeats a LedgerId. Ledgers missing from it
        // default to an opening balance of 0 in TryGetValue below.
        var openingBalances = trialBalance.Rows
            .Where(r => r.LedgerType == LedgerType.Customer || r.LedgerType == LedgerType.Supplier)
            .ToDictionary(r => r.LedgerId, r => r.OpeningBalance);

        // Rows come from the ageing statement as of toDate, so every customer listed there appears
        // even with no sales or receipts in the range. fromDate does not limit them.
        var rows = await _outstanding.AgeingStatementAsync(companyId, financialYearId, ledgerType: LedgerType.Customer, asOfDate: toDate, cancellationToken: cancellationToken);

        var salesQuery = _dbContext.Invoices
            .Where(inv => inv.CompanyId == companyId && inv.FinancialYearId == financialYearId &&
                inv.Status == InvoiceStatus.Posted && inv.InvoiceType == InvoiceType.Sales);
        if (fromDt != null) salesQuery = salesQuery.Where(inv => inv.InvoiceDate >= fromDt);
        if (toDt != null) salesQuery = salesQuery.Where(inv => inv.InvoiceDate <= toDt);
        var salesByLedger = await salesQuery
            .GroupBy(inv => inv.LedgerId)
            .Select(g => new { CustomerLedgerId = g.Key, Total = g.Sum(inv => inv.NetAmount), Count = g.Count() })
            .ToDictionaryAsync(x => x.CustomerLedgerId, cancellationToken);

        var receiptQuery = _dbContext.Vouchers
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId &&
                v.Status == VoucherStatus.Posted && v.VoucherType == VoucherType.Receipt);
        if (fromDt != null) receiptQuery = receiptQuery.Where(v => v.VoucherDate >= fromDt);
        if (toDt != null) receiptQuery = receiptQuery.Where(v => v.VoucherDate <= toDt);
        // Receipts are the debit-side lines of posted receipt vouchers, kept only when the line's
        // ledger is a customer. Count is distinct vouchers, so a voucher with two lines for one
        // customer counts once.
        var receiptsByLedger = await _dbContext.VoucherLines
            .Where(l => receiptQuery.Any(v => v.Id == l.VoucherId && l.DebitAmount > 0))
            .Join(_dbContext.Ledgers.Where(l => l.LedgerType == LedgerType.Customer),
                l => l.LedgerId, l => l.Id, (l, _) => l)
            .GroupBy(l => l.LedgerId)
            .Select(g => new { CustomerLedgerId = g.Key, Total = g.Sum(l => l.DebitAmount), Count = g.Select(l => l.VoucherId).Distinct().Count() })
            .ToDictionaryAsync(x => x.CustomerLedgerId, cancellationToken);

        return rows.Select(r =>
        {
            openingBalances.TryGetValue(r.LedgerId, out var opening);
            var expected = opening + r.Total;
            // Exact decimal comparison, so a difference of 0.001 already reports "Higher" or
            // "Lower".
            var variance = r.Exposure == expected ? "Matches" : r.Exposure > expected ? "Higher" : "Lower";
            // A positive expected balance makes the 0.75 factor lose to the one-paisa tolerance.
            // For expected 100, 0.75 × 100 = 75 is below 99.99, so "Yes" needs an exposure between
            // 99.99 and 100.01.
            var important = r.Exposure >= Math.Max(expected * 0.75m, expected - 0.01m) && r.Exposure <= expected + 0.01m
                ? "Yes" : "No";

            salesByLedger.TryGetValue(r.LedgerId, out var sales);
            receiptsByLedger.TryGetValue(r.LedgerId, out var receipts);
            // "Yes" needs at least one posted sales invoice and one receipt in the window, and an
            // exact match of exposure to expected. A customer with no activity in the window is
            // always "Needs Review".
            var genuine = sales is not null && receipts is not null && r.Exposure == expected ? "Yes" : "Needs Review";

            string? category = null;
            r.BillWiseOutstanding.TryGetValue(r.LedgerId, out var ledgerBills);
            if (ledgerBills is not null && ledgerBills.Count > 0)
            {
                var grouped = ledgerBills
                    .GroupBy(b => b.Classification?.Trim()
                            ?? (b.IsAdvanceRow || b.Balance < 0 ? "On Account" : "Uncategorised"))
                    .Select(g => new { Category = g.Key, Balance = g.Sum(b => b.Balance) })
                    .OrderByDescending(x => x.Balance).ToList();
                // The category is the group with the largest summed balance, and only when that
                // balance is positive. A ledger whose bills are all credits or net to zero gets no
                // category.
                if (grouped.Count > 0 && grouped[0].Balance > 0) category = grouped[0].Category;
            }

            return new CustomerAnalyticsRowDto(r.LedgerId, r.LedgerName,
                sales?.Count ?? 0, receipts?.Count ?? 0,
                sales?.Total ?? 0m, receipts?.Total ?? 0m, expected, r.Exposure,
                variance, important, genuine, category);
        }).ToList();
    }

    public async Task<IReadOnlyList<SupplierAnalyticsRowDto>> GetSupplierAnalyticsAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate?.ToDateTime(TimeOnly.MinValue);
        var toDt = toDate?.ToDateTime(TimeOnly.MaxValue);

        var trialBalance = await _accountingReports.GetTrialBalanceAsync(companyId, financialYearId, cancellationToken);
        var openingBalances = trialBalance.Rows
            .Where(r => r.LedgerType == LedgerType.Supplier)
            .ToDictionary(r => r.LedgerId, r => r.OpeningBalance);

        var rows = await _outstanding.AgeingStatementAsync(companyId, financialYearId, ledgerType: LedgerType.Supplier, asOfDate: toDate, cancellationToken: cancellationToken);

        var purchaseQuery = _dbContext.Invoices
            .Where(inv => inv.CompanyId == companyId && inv.FinancialYearId == financialYearId &&
                inv.Status == InvoiceStatus.Posted && inv.InvoiceType == InvoiceType.Purchase);
        if (fromDt != null) purchaseQuery = purchaseQuery.Where(inv => inv.InvoiceDate >= fromDt);
        if (toDt != null) purchaseQuery = purchaseQuery.Where(inv => inv.InvoiceDate <= toDt);
        var purchasesByLedger = await purchaseQuery
            .GroupBy(inv => inv.LedgerId)
            .Select(g => new { SupplierLedgerId = g.Key, Total = g.Sum(inv => inv.NetAmount), Count = g.Count() })
            .ToDictionaryAsync(x => x.SupplierLedgerId, cancellationToken);

        var voucherQuery = _dbContext.Vouchers
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId &&
                v.Status == VoucherStatus.Posted);
        if (fromDt != null) voucherQuery = voucherQuery.Where(v => v.VoucherDate >= fromDt);
        if (toDt != null) voucherQuery = voucherQuery.Where(v => v.VoucherDate <= toDt);

        // Payment and Contra vouchers both count as payments to a supplier when the supplier line
        // is a debit.
        var paymentsByLedger = await _dbContext.VoucherLines
            .Where(l => voucherQuery.Any(v => v.Id == l.VoucherId &&
                (v.VoucherType == VoucherType.Payment || v.VoucherType == VoucherType.Contra) && l.DebitAmount > 0))
            .Join(_dbContext.Ledgers.Where(l => l.LedgerType == LedgerType.Supplier),
                l => l.LedgerId, l => l.Id, (l, _) => l)
            .GroupBy(l => l.LedgerId)
            .Select(g => new { SupplierLedgerId = g.Key, Total = g.Sum(l => l.DebitAmount), Count = g.Select(l => l.VoucherId).Distinct().Count() })
            .ToDictionaryAsync(x => x.SupplierLedgerId, cancellationToken);

        // Credit notes are summed separately and do not affect "genuine". A supplier without one
        // passes 0 here, the default of TryGetValue.
        var creditNotesByLedger = await _dbContext.VoucherLines
            .Where(l => voucherQuery.Any(v => v.Id == l.VoucherId && v.VoucherType == VoucherType.CreditNote && l.DebitAmount > 0))
            .Join(_dbContext.Ledgers.Where(l => l.LedgerType == LedgerType.Supplier),
                l => l.LedgerId, l => l.Id, (l, _) => l)
            .GroupBy(l => l.LedgerId)
            .Select(g => new { SupplierLedgerId = g.Key, Total = g.Sum(l => l.DebitAmount) })
            .ToDictionaryAsync(x => x.SupplierLedgerId, x => x.Total, cancellationToken);

        return rows.Select(r =>
        {
            openingBalances.TryGetValue(r.LedgerId, out var opening);
            var expected = opening + r.Total;
            var variance = r.Exposure == expected ? "Matches" : r.Exposure > expected ? "Higher" : "Lower";
            var important = r.Exposure >= Math.Max(expected * 0.75m, expected - 0.01m) && r.Exposure <= expected + 0.01m
                ? "Yes" : "No";

            purchasesByLedger.TryGetValue(r.LedgerId, out var purchases);
            paymentsByLedger.TryGetValue(r.LedgerId, out var payments);
            creditNotesByLedger.TryGetValue(r.LedgerId, out var creditNotes);
            // Same rule as for customers: the supplier needs both a purchase and a payment in the
            // window plus an exact balance match.
            var genuine = purchases is not null && payments is not null && r.Exposure == expected ? "Yes" : "Needs Review";

            string? category = null;
            r.BillWiseOutstanding.TryGetValue(r.LedgerId, out var ledgerBills);
            if (ledgerBills is not null && ledgerBills.Count > 0)
            {
                var grouped = ledgerBills
                    .GroupBy(b => b.Classification?.Trim()
                            ?? (b.IsAdvanceRow || b.Balance < 0 ? "On Account" : "Uncategorised"))
                    .Select(g => new { Category = g.Key, Balance = g.Sum(b => b.Balance) })
                    .OrderByDescending(x => x.Balance).ToList();
                if (grouped.Count > 0 && grouped[0].Balance > 0) category = grouped[0].Category;
            }

            return new SupplierAnalyticsRowDto(r.LedgerId, r.LedgerName,
                purchases?.Count ?? 0, payments?.Count ?? 0,
                purchases?.Total ?? 0m, payments?.Total ?? 0m, creditNotes,
                expected, r.Exposure, variance, important, genuine, category);
        }).ToList();
    }

    public async Task<IReadOnlyList<ItemAnalyticsRowDto>> GetItemAnalyticsAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, int fastMovingMinTxns = 5, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate?.ToDateTime(TimeOnly.MinValue);
        var toDt = toDate?.ToDateTime(TimeOnly.MaxValue);

        var base_ = _dbContext.InvoiceLines
            .Where(l => l.CompanyId == companyId && l.FinancialYearId == financialYearId &&
                l.Invoice.Status == InvoiceStatus.Posted);
        if (fromDt != null) base_ = base_.Where(l => l.Invoice.InvoiceDate >= fromDt);
        if (toDt != null) base_ = base_.Where(l => l.Invoice.InvoiceDate <= toDt);

        // Lines are materialised before grouping, so every matching line is loaded into memory.
        // The inner join drops lines whose ItemId has no item row.
        var summed = await base_
            .Join(_dbContext.Items.Include(i => i.Unit),
                l => l.ItemId, i => i.Id,
                (l, i) => new
                {
                    ItemId = i.Id, ItemName = i.Name, i.Sku, UnitAbbreviation = i.Unit.Abbreviation, i.SaleRate,
                    l.InvoiceId, InvoiceType = l.Invoice.InvoiceType, l.Quantity, l.Amount
                })
            .ToListAsync(cancellationToken);

        // The group key includes name, SKU, unit and rate, so all lines of one item land in one
        // group because those come from the single joined item row.
        return summed.GroupBy(x => new { x.ItemId, x.ItemName, x.Sku, x.UnitAbbreviation, x.SaleRate })
            .Select(g =>
            {
                var sales = g.Where(x => x.InvoiceType == InvoiceType.Sales).ToList();
                var purchases = g.Where(x => x.InvoiceType == InvoiceType.Purchase).ToList();
                // Movement counts distinct invoices, not lines. With the default threshold of 5,
                // an item on 5 invoices is "Fast-Moving" and one on 4 is "Slow-Moving". Sales and
                // purchase invoices both count.
                var txnCount = g.Select(x => x.InvoiceId).Distinct().Count();
                var fastMove = txnCount >= fastMovingMinTxns ? "Fast-Moving"
                    : txnCount == 0 ? "No Movement" : "Slow-Moving";
                return new ItemAnalyticsRowDto(g.Key.ItemId, g.Key.ItemName, g.Key.Sku, g.Key.UnitAbbreviation, g.Key.SaleRate,
                    sales.Sum(x => x.Quantity), purchases.Sum(x => x.Quantity), sales.Sum(x => x.Amount), purchases.Sum(x => x.Amount),
                    txnCount, fastMove);
            })
            .OrderByDescending(r => r.SalesRevenue + r.PurchaseValue)
            .ToList();
    }

    public async Task<IReadOnlyList<ProfitabilityRowDto>> GetProfitabilityAsync(long companyId, long financialYearId,
        ProfitabilityGroupBy groupBy, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate?.ToDateTime(TimeOnly.MinValue);
        var toDt = toDate?.ToDateTime(TimeOnly.MaxValue);

        // The null checks sit inside the predicate so one query shape serves both filtered and
        // open date ranges.
        var query = _dbContext.InvoiceLines
            .Where(l => l.CompanyId == companyId && l.FinancialYearId == financialYearId &&
                l.Invoice.Status == InvoiceStatus.Posted &&
                (fromDt == null || l.Invoice.InvoiceDate >= fromDt) &&
                (toDt == null || l.Invoice.InvoiceDate <= toDt))
            .Select(l => new
            {
                l.CrossCutting1Id, l.CrossCutting2Id,
                l.InvoiceId, IsSales = l.Invoice.InvoiceType == InvoiceType.Sales,
                Revenue = l.Invoice.InvoiceType == InvoiceType.Sales ? l.Amount : 0m,
                Cost = l.Invoice.InvoiceType == InvoiceType.Purchase ? l.Amount : 0m
            });

        var data = await query.ToListAsync(cancellationToken);

        var ccNames = await _dbContext.CrossCuttingValues
            .Select(v => new { v.Id, v.Name, v.CrossCuttingDefinitionId }).ToDictionaryAsync(v => v.Id, cancellationToken);

        // A null bucket id or one not found among the values is named "Unassigned".
        Func<long?, string> nameOf = id => id != null && ccNames.TryGetValue(id.Value, out var v) ? v.Name : "Unassigned";

        // Expense allocation: total Expense-category ledger transactions in the period, allocated by invoice-share of revenue per bucket.
        var totalExpense = await _dbContext.Transactions
            .Where(t => t.CompanyId == companyId && t.FinancialYearId == financialYearId &&
                t.TransactionType == Domain.Enums.TransactionType.Debit &&
                t.Ledger.LedgerType == LedgerType.Expense &&
                (fromDt == null || t.TransactionDate >= fromDt) && (toDt == null || t.TransactionDate <= toDt))
            .SumAsync(t => (decimal?)t.Amount, cancellationToken) ?? 0m;

        // Buckets come only from sales lines. Purchase cost sitting in a bucket that has no sales
        // in the period does not produce a row.
        var revenueByBucket = data.Where(d => d.IsSales).GroupBy(d => new {
                BucketId = groupBy == ProfitabilityGroupBy.ByCategory ? d.CrossCutting1Id : d.CrossCutting2Id,
                Name = groupBy == ProfitabilityGroupBy.ByCategory ? nameOf(d.CrossCutting1Id) : nameOf(d.CrossCutting2Id)
            })
            .Select(g => new { g.Key.BucketId, g.Key.Name, Revenue = g.Sum(x => x.Revenue) })
            .ToList();
        var totalRevenueAllBuckets = revenueByBucket.Sum(r => r.Revenue);

        return revenueByBucket.Select(rev =>
        {
            // A null bucket id equals null here, so purchase cost without a bucket is matched to
            // the "Unassigned" sales bucket.
            var cost = data.Where(d => !d.IsSales && ((groupBy == ProfitabilityGroupBy.ByCategory ? d.CrossCutting1Id : d.CrossCutting2Id) == rev.BucketId))
                .Sum(x => x.Cost);
            // Expense is shared in proportion to revenue. With total expense 1,000 and this bucket
            // holding 250 of 1,000 revenue, it gets 250.00. When total revenue is zero, nothing is
            // allocated, which avoids dividing by zero.
            var allocated = totalRevenueAllBuckets == 0m ? 0m : Math.Round(totalExpense * (rev.Revenue / totalRevenueAllBuckets), 2);
            return new ProfitabilityRowDto(rev.BucketId, rev.Name, rev.Revenue, cost, allocated, rev.Revenue - cost - allocated);
        }).OrderByDescending(r => r.NetProfit).ToList();
    }

    public async Task<ExpenseAnalysisDto> GetExpenseAnalysisAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate?.ToDateTime(TimeOnly.MinValue);
        var toDt = toDate?.ToDateTime(TimeOnly.MaxValue);

        var expenseEntries = await _dbContext.Transactions
            .Where(t => t.CompanyId == companyId && t.FinancialYearId == financialYearId &&
                t.TransactionType == Domain.Enums.TransactionType.Debit &&
                t.Ledger.LedgerType == LedgerType.Expense &&
                (fromDt == null || t.TransactionDate >= fromDt) && (toDt == null || t.TransactionDate <= toDt))
            .Select(t => new { t.LedgerId, t.Ledger.Name, t.Amount, t.TransactionDate, t.CrossCutting1Id, t.CrossCutting2Id })
            .ToListAsync(cancellationToken);

        var ccNames = await _dbContext.CrossCuttingValues.Select(v => new { v.Id, v.Name })
            .ToDictionaryAsync(v => v.Id, cancellationToken);
        // Same naming rule as in profitability: a missing or unknown id becomes "Unassigned".
        string nameOf(long? id) => id != null && ccNames.TryGetValue(id.Value, out var n) ? n.Name : "Unassigned";

        var summary = new ExpenseAnalysisDto(
            expenseEntries.GroupBy(t => new { t.LedgerId, t.Name }).Select(g => new ExpenseByLedgerDto(g.Key.LedgerId, g.Key.Name, g.Sum(x => x.Amount))).OrderByDescending(e => e.Amount).ToList(),
            expenseEntries.GroupBy(t => nameOf(t.CrossCutting1Id)).Select(g => new ExpenseByBucketDto(g.Key, g.Sum(x => x.Amount))).OrderByDescending(e => e.Amount).ToList(),
            expenseEntries.GroupBy(t => nameOf(t.CrossCutting2Id)).Select(g => new ExpenseByBucketDto(g.Key, g.Sum(x => x.Amount))).OrderByDescending(e => e.Amount).ToList(),
            expenseEntries.GroupBy(t => t.TransactionDate.ToString("yyyy-MM")).Select(g => new ExpenseMonthlyTrendDto(g.Key, g.Sum(x => x.Amount))).OrderBy(e => e.Month).ToList());

        return summary;
    }

    public async Task<PeriodSummaryDto> GetPeriodSummaryAsync(long companyId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        var fromDt = fromDate.ToDateTime(TimeOnly.MinValue);
        var toDt = toDate.ToDateTime(TimeOnly.MaxValue);

        // No financial-year filter is applied here, so a range crossing a year boundary includes
        // invoices from both years.
        var invoices = await _dbContext.Invoices
            .Where(i => i.CompanyId == companyId && i.Status == InvoiceStatus.Posted && i.InvoiceDate >= fromDt && i.InvoiceDate <= toDt)
            .Select(i => new { i.InvoiceType, i.Id })
            .ToListAsync(cancellationToken);
        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // invoiceIds is sent as an IN list, so very long periods produce a long query.
        var lines = await _dbContext.InvoiceLines
            .Where(l => invoiceIds.Contains(l.InvoiceId))
            .Select(l => new { l.InvoiceId, l.Amount })
            .ToListAsync(cancellationToken);

        // Sales and purchases are totals of line amounts, not of invoice NetAmount. An invoice
        // with no lines contributes 0 through GetValueOrDefault.
        var lineTotalByInvoice = lines.GroupBy(l => l.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        var sales = invoices.Where(i => i.InvoiceType == InvoiceType.Sales).Sum(i => lineTotalByInvoice.GetValueOrDefault(i.Id));
        var purchases = invoices.Where(i => i.InvoiceType == InvoiceType.Purchase).Sum(i => lineTotalByInvoice.GetValueOrDefault(i.Id));

        var expenses = await _dbContext.Transactions
            .Where(t => t.CompanyId == companyId && t.TransactionType == Domain.Enums.TransactionType.Debit &&
                t.Ledger.LedgerType == LedgerType.Expense && t.TransactionDate >= fromDt && t.TransactionDate <= toDt)
            .SumAsync(t => (decimal?)t.Amount, cancellationToken) ?? 0m;

        // The results are, in order: gross profit = sales − purchases, and net profit = gross
        // profit − expenses.
        return new PeriodSummaryDto(sales, purchases, sales - purchases, expenses, sales - purchases - expenses);
    }

    public async Task<MonthlyBusinessSummaryDto> GetMonthlyBusinessSummaryAsync(long companyId, long financialYearId, DateOnly monthDate, CancellationToken cancellationToken = default)
    {
        var monthStart = new DateOnly(monthDate.Year, monthDate.Month, 1);
        // First of next month minus one day is the month's last day. For March this gives the
        // 31st.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        var prevMonthStart = monthStart.AddMonths(-1);
        // The day before monthStart is the previous month's last day, whatever its length.
        var prevMonthEnd = monthStart.AddDays(-1);
        var lastYearStart = monthStart.AddYears(-1);
        // Taken from monthEnd rather than adding a month to lastYearStart. For February 2024, the
        // 29th becomes the 28th of February 2023.
        var lastYearEnd = monthEnd.AddYears(-1);

        var current = await GetPeriodSummaryAsync(companyId, monthStart, monthEnd, cancellationToken);
        var previousMonth = await GetPeriodSummaryAsync(companyId, prevMonthStart, prevMonthEnd, cancellationToken);
        var previousYear = await GetPeriodSummaryAsync(companyId, lastYearStart, lastYearEnd, cancellationToken);

        // Outstanding totals reflect the whole financial year, not just the chosen month.
        var receivables = await _outstanding.ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        var payables = await _outstanding.ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);

        return new MonthlyBusinessSummaryDto($"{monthStart.Year:D4}-{monthStart.Month:D2}",
            current, previousMonth, previousYear,
            receivables.Sum(r => r.Outstanding), payables.Sum(r => r.Outstanding));
    }

    public async Task<CashFlowDto> GetCashFlowAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        // Direct method derived from the Cash Flow Statement's per-category rows:
        // operating = Revenue + Cost categories; investing = Assets + category "Investments";
        // financing = Liabilities + Capital (excluding retained net profit/loss rows).
        var cashFlow = await _reporting.GetCashFlowStatementAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);

        // Report types are matched ignoring case, so "revenue" and "Revenue" are summed together.
        decimal Sum(string type) => cashFlow.Rows.Where(r => string.Equals(r.ReportType, type, StringComparison.OrdinalIgnoreCase)).Sum(r => r.Amount);
        decimal SumInvestments() => cashFlow.Rows.Where(r => string.Equals(r.ReportType, "Assets", StringComparison.OrdinalIgnoreCase) &&
            r.Category.Name.Contains("investment", StringComparison.OrdinalIgnoreCase)).Sum(r => r.Amount);
        decimal SumFinanceRows() => cashFlow.Rows.Where(r =>
            (string.Equals(r.ReportType, "Liabilities", StringComparison.OrdinalIgnoreCase) || string.Equals(r.ReportType, "Capital", StringComparison.OrdinalIgnoreCase)) &&
            !r.Category.Name.Contains("net profit", StringComparison.OrdinalIgnoreCase) &&
            !r.Category.Name.Contains("net loss", StringComparison.OrdinalIgnoreCase)).Sum(r => r.Amount);

        var operating = Sum("Revenue") + Sum("Cost");
        var investing = Sum("Assets") + SumInvestments();
        var financing = SumFinanceRows();
        // The net change is taken from the statement's totals, not from the three buckets, so the
        // two need not add up to the same figure.
        var netChange = cashFlow.TotalInflow - cashFlow.TotalOutflow;

        return new CashFlowDto(operating, investing, financing, cashFlow.TotalInflow, cashFlow.TotalOutflow, netChange);
    }

    public async Task<FundsFlowDto> GetFundsFlowAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var cashFlow = await GetCashFlowAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);
        var buckets = new[] { ("Operating", cashFlow.Operating), ("Investing", cashFlow.Investing), ("Financing", cashFlow.Financing) }
            .Select(b => new FundsFlowBucketDto(b.Item1, b.Item2, b.Item2 >= 0)).ToList();
        return new FundsFlowDto(buckets.Where(b => b.IsSource).ToList(), buckets.Where(b => !b.IsSource).ToList(), cashFlow.NetChange);
    }

    public async Task<MisDashboardDto> GetMisDashboardAsync(long companyId, long financialYearId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        var current = await GetPeriodSummaryAsync(companyId, fromDate, toDate, cancellationToken);
        // days is one less than the inclusive length. For 1–10 January, days = 9, prevTo is 31
        // December and prevFrom is 22 December, giving the same 10 days.
        var days = toDate.DayNumber - fromDate.DayNumber;
        var prevTo = fromDate.AddDays(-1);
        var prevFrom = prevTo.AddDays(-days);
        var previous = await GetPeriodSummaryAsync(companyId, prevFrom, prevTo, cancellationToken);

        static ComparisonDto Compare(decimal cur, decimal prev) =>
            new(cur, prev, cur - prev, PctChange(cur, prev));

        // Live current balances for receivables / payables / cash / bank / inventory / GST.
        var company = await _dbContext.Companies.FirstAsync(c => c.Id == companyId, cancellationToken);

        var receivables = await _outstanding.ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        var payables = await _outstanding.ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        var receivablesTotal = receivables.Sum(r => r.Outstanding);
        var payablesTotal = payables.Sum(r => r.Outstanding);

        decimal cash = 0m, bank = 0m;
        // Only active ledgers are included. Each one costs a separate ledger-report call.
        var cashBankLedgers = await _dbContext.Ledgers.Where(l => l.CompanyId == companyId && l.IsActive && (l.LedgerType == LedgerType.Cash || l.LedgerType == LedgerType.Bank))
            .ToListAsync(cancellationToken);
        foreach (var l in cashBankLedgers)
        {
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, l.Id, cancellationToken: cancellationToken);
            // A debit closing is a positive cash or bank balance, and a credit (overdraft)
            // subtracts.
            var balance = report.Closing.Side == "Dr" ? report.Closing.Amount : -report.Closing.Amount;
            if (l.LedgerType == LedgerType.Cash) cash += balance; else bank += balance;
        }

        decimal inventoryValue = 0m;
        // Inventory stays 0 unless the company has an inventory ledger configured. The ledger's
        // own balance is not used; every active item is valued instead, one call per item.
        if (company.InventoryLedgerId is not null)
        {
            var itemIds = await _dbContext.Items.Where(i => i.CompanyId == companyId && i.IsActive).Select(i => i.Id).ToListAsync(cancellationToken);
            foreach (var itemId in itemIds)
            {
                var summary = await _valuation.GetValuationSummaryAsync(companyId, itemId, cancellationToken: cancellationToken);
                inventoryValue += summary.Value;
            }
        }

        decimal gstLiability = 0m;
        // Unset GST ledgers are skipped. Output tax adds its credit balance, and a debit closing
        // reduces it.
        foreach (var ledgerId in new[] { company.OutputCgstLedgerId, company.OutputSgstLedgerId, company.OutputIgstLedgerId })
        {
            if (ledgerId is null) continue;
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, ledgerId.Value, cancellationToken: cancellationToken);
            gstLiability += report.Closing.Side == "Cr" ? report.Closing.Amount : -report.Closing.Amount;
        }
        // Input tax credit offsets the liability. With output 18,000 Cr and input 12,000 Dr, the
        // liability is 6,000. An input ledger in credit raises it.
        foreach (var ledgerId in new[] { company.InputCgstLedgerId, company.InputSgstLedgerId, company.InputIgstLedgerId })
        {
            if (ledgerId is null) continue;
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, ledgerId.Value, cancellationToken: cancellationToken);
            gstLiability -= report.Closing.Side == "Dr" ? report.Closing.Amount : -report.Closing.Amount;
        }

        // Comparisons run against the previous period of equal length. Balances are for the
        // financial year as a whole and do not depend on the date range.
        return new MisDashboardDto(
            Compare(current.Sales, previous.Sales),
            Compare(current.GrossProfit, previous.GrossProfit),
            Compare(current.NetProfit, previous.NetProfit),
            receivablesTotal, payablesTotal, cash, bank, inventoryValue, gstLiability,
            fromDate, toDate, prevFrom, prevTo);
    }
}
