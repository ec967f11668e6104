/*
 * Builds management reports for one company and financial year by combining its own queries on the
 * finance DbContext with results from the outstanding, valuation and accounting-report services.
 * The monthly summary and the MIS dashboard both call GetPeriodSummaryAsync for the chosen period
 * and for earlier periods of the same length, then add totals and balances read from the services.
 * Cash flow sorts each posted cash or bank movement into operating, investing or financing by the
 * account group of the other ledger in the same voucher. Funds flow reuses that result and splits
 * the three buckets into sources and applications.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Dependencies come in through the constructor and are kept for the life of the service; each
    /// method reads them fresh, and no report state is held between calls.
    /// </summary>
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

    /// <summary>Voucher entries less those of cancelled vouchers and of their reversals, which cancel each other out.</summary>
    private IQueryable<VoucherEntry> StandingVoucherEntries => _dbContext.VoucherEntries
        .Where(ve => _dbContext.Vouchers.Any(v => v.Id == ve.VoucherId && v.Status != VoucherStatus.Cancelled && v.ReversalOfVoucherId == null));

    /// <summary>
    /// Returns the change as a percentage rounded to two decimals, for example current 150 and
    /// previous 120 gives 30 / 120 * 100 = 25.00. When previous is zero, there is no ratio: two
    /// zeros count as no change (0) and any other current value gives null.
    /// </summary>
    private static decimal? PctChange(decimal current, decimal previous)
    {
        if (previous == 0m) return current == 0m ? 0m : null;
        return Math.Round((current - previous) / previous * 100m, 2);
    }

    public async Task<MonthlyBusinessSummaryDto> GetMonthlyBusinessSummaryAsync(long companyId, long financialYearId, DateOnly monthDate, CancellationToken cancellationToken = default)
    {
        // Any day in the month gives its first day; the end is the first day of the next month
        // less one day, so 28-, 29-, 30- and 31-day months all come out right.
        var monthStart = new DateOnly(monthDate.Year, monthDate.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        var prevMonthStart = monthStart.AddMonths(-1);
        var prevMonthEnd = monthStart.AddDays(-1);
        // The same month one year back; for a leap-year February, DateOnly.AddYears turns the 29th
        // into the 28th.
        var lastYearStart = monthStart.AddYears(-1);
        var lastYearEnd = monthEnd.AddYears(-1);

        var current = await GetPeriodSummaryAsync(companyId, monthStart, monthEnd, cancellationToken);
        var previousMonth = await GetPeriodSummaryAsync(companyId, prevMonthStart, prevMonthEnd, cancellationToken);
        var previousYear = await GetPeriodSummaryAsync(companyId, lastYearStart, lastYearEnd, cancellationToken);

        // Receivables and payables are the outstanding totals for the whole financial year, not
        // just for the month being summarised.
        var receivables = await _outstanding.ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        var payables = await _outstanding.ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);

        // The label is zero-padded year and month joined by a hyphen, so month 3 becomes "03".
        return new MonthlyBusinessSummaryDto($"{monthStart.Year:D4}-{monthStart.Month:D2}",
            current, previousMonth, previousYear,
            receivables.Sum(r => r.Outstanding), payables.Sum(r => r.Outstanding));
    }

    public async Task<CashFlowDto> GetCashFlowAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        // Only posted entries count here.
        var query = _dbContext.VoucherEntries
            .Where(ve => ve.CompanyId == companyId
                && ve.FinancialYearId == financialYearId
                && ve.Status == VoucherStatus.Posted);

        // Either bound may be left out, in which case that side of the range stays open within the
        // financial year.
        if (fromDate.HasValue)
        {
            query = query.Where(ve => ve.VoucherDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            query = query.Where(ve => ve.VoucherDate <= toDate.Value);
        }

        // Join each cash/bank entry to the other entries of the same voucher and
        // classify the cash movement by the counter ledger's account group.
        var rows = await query
            .Join(_dbContext.Ledgers,
                ve => ve.LedgerId,
                cb => cb.Id,
                (ve, cb) => new { ve, cb })
            .Where(x => x.cb.LedgerType == LedgerType.Bank || x.cb.LedgerType == LedgerType.Cash)
            .Join(_dbContext.VoucherEntries,
                x => x.ve.VoucherId,
                other => other.VoucherId,
                (x, other) => new { x.ve, other })
            .Where(x => x.other.Id != x.ve.Id)
            .Join(_dbContext.Ledgers,
                x => x.other.LedgerId,
                otherL => otherL.Id,
                (x, otherL) => new { x.ve, otherL })
            .Join(_dbContext.AccountGroups,
                x => x.otherL.AccountGroupId,
                otherAg => otherAg.Id,
                (x, otherAg) => new { x.ve.VoucherId, x.ve.EntryType, x.ve.Amount, OtherGroupId = otherAg.Id, OtherGroupName = otherAg.Name })
            .ToListAsync(cancellationToken);
        // A group is a fixed-asset group when it or one of its parents is named "Fixed Assets".
        var groups = await _dbContext.AccountGroups.Where(g => g.CompanyId == companyId).ToDictionaryAsync(g => g.Id, cancellationToken);
        // Walks up ParentGroupId until it finds the name or reaches a root, for example a group
        // whose parent is "Fixed Assets" returns true. The lookup is built only from this
        // company's groups.
        bool UnderFixedAssets(long? id) => id.HasValue && (groups[id.Value].Name == "Fixed Assets" || UnderFixedAssets(groups[id.Value].ParentGroupId));

        decimal operating = 0;
        decimal investing = 0;
        decimal financing = 0;
        var seenCashEntries = new HashSet<string>();

        foreach (var row in rows)
        {
            // Deduplicate counter-entry rows: when multiple counterparty entries
            // in the same voucher are on the cash-flow side (e.g., two different
            // account groups), each cash entry would be matched multiple times,
            // inflating that group's net. Dedup by voucher+entry-type+amount.
            var cashEntryKey = $"{row.VoucherId}:{row.EntryType}:{row.Amount}";
            // HashSet.Add returns false for a key it already holds, so only the first row for a
            // key adds to a bucket, and that row's counter group decides which bucket it is.
            if (!seenCashEntries.Add(cashEntryKey))
            {
                continue;
            }

            // cash debit = inflow (+), cash credit = outflow (−)
            var cashFlowBenefit = row.EntryType == BalanceType.Debit ? row.Amount : -row.Amount;

            // This is an exact, case-sensitive match on the literal group name, of the group or
            // one of its parents.
            if (UnderFixedAssets(row.OtherGroupId))
            {
                // The fixed-asset test runs first, so a counter group that would also pass the
                // financing test is counted as investing. For example, a bank debit of 5,000
                // against a group under "Fixed Assets" adds +5,000 here.
                investing += cashFlowBenefit;
                continue;
            }
            // Unlike the fixed-asset test, this checks only the counter group's own name: a
            // case-sensitive "Loan" substring, or an exact match on one of the two names.
            var isFinancing = row.OtherGroupName.Contains("Loan")
                || row.OtherGroupName is "Capital Account" or "Reserves & Surplus";
            if (isFinancing)
            {
                financing += cashFlowBenefit;
                continue;
            }
            // Anything that is neither fixed-asset nor financing falls through to operating.
            operating += cashFlowBenefit;
        }

        // Sign convention: NetChange = operating + investing + financing.
        // Inflow comes from entries debited to a cash/bank ledger (cash increases).
        // Outflow comes from entries credited to a cash/bank ledger (cash decreases).
        return new CashFlowDto(operating, investing, financing, operating + investing + financing);
    }

    public async Task<FundsFlowDto> GetFundsFlowAsync(long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var cashFlow = await GetCashFlowAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);
        // A bucket of zero counts as a source because the test is >= 0. For example, operating
        // 500, investing −200 and financing 0 give sources Operating and Financing, and investing
        // as the one application.
        var buckets = new[] { ("Operating", cashFlow.Operating), ("Investing", cashFlow.Investing), ("Financing", cashFlow.Financing) }
            .Select(b => new FundsFlowBucketDto(b.Item1, b.Item2, b.Item2 >= 0)).ToList();
        return new FundsFlowDto(buckets.Where(b => b.IsSource).ToList(), buckets.Where(b => !b.IsSource).ToList(), cashFlow.NetChange);
    }

    public async Task<MisDashboardDto> GetMisDashboardAsync(long companyId, long financialYearId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        var current = await GetPeriodSummaryAsync(companyId, fromDate, toDate, cancellationToken);
        // The previous window is made as long as the current one, counting both end days. For
        // example, days 11 to 20 give days = 9, prevTo = day 10 and prevFrom = day 1, so each
        // window covers ten days.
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
        var cashBankLedgers = await _dbContext.Ledgers.Where(l => l.CompanyId == companyId && l.IsActive && (l.LedgerType == LedgerType.Cash || l.LedgerType == LedgerType.Bank))
            .ToListAsync(cancellationToken);
        foreach (var l in cashBankLedgers)
        {
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, l.Id, cancellationToken: cancellationToken);
            // A debit closing balance is taken as positive money held and a credit closing balance
            // as negative. Each ledger's report is awaited in turn before the next one is
            // requested.
            var balance = report.Closing.Side == "Dr" ? report.Closing.Amount : -report.Closing.Amount;
            if (l.LedgerType == LedgerType.Cash) cash += balance; else bank += balance;
        }

        decimal inventoryValue = 0m;
        // Stock is valued only when the company has an inventory ledger set; otherwise the
        // dashboard shows zero. The value is the sum of the valuation summaries of all active
        // items.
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
        // Output tax adds to the liability when its closing balance is credit, and input tax
        // reduces it when its closing balance is debit. For example, output credits of 1,000 and
        // input debits of 300 give 700. Ledgers not configured on the company are skipped.
        foreach (var ledgerId in new[] { company.OutputCgstLedgerId, company.OutputSgstLedgerId, company.OutputIgstLedgerId })
        {
            if (ledgerId is null) continue;
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, ledgerId.Value, cancellationToken: cancellationToken);
            gstLiability += report.Closing.Side == "Cr" ? report.Closing.Amount : -report.Closing.Amount;
        }
        foreach (var ledgerId in new[] { company.InputCgstLedgerId, company.InputSgstLedgerId, company.InputIgstLedgerId })
        {
            if (ledgerId is null) continue;
            var report = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, ledgerId.Value, cancellationToken: cancellationToken);
            gstLiability -= report.Closing.Side == "Dr" ? report.Closing.Amount : -report.Closing.Amount;
        }

        // The dashboard also returns both date windows, so the caller can show which periods were
        // compared.
        return new MisDashboardDto(
            Compare(current.Sales, previous.Sales),
            Compare(current.GrossProfit, previous.GrossProfit),
            Compare(current.NetProfit, previous.NetProfit),
            receivablesTotal, payablesTotal, cash, bank, inventoryValue, gstLiability,
            fromDate, toDate, prevFrom, prevTo);
    }
}
