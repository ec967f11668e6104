/*
 * Builds two company analytics reports: profit per process and spend per supplier weighed against
 * what is still owed. Each report runs grouped sum queries in the database, gathers the distinct
 * keys, and loads display names for those keys in one more query. It then merges the totals in
 * memory into DTO rows, sorted high to low. Supplier outstanding amounts come from the banking
 * service, not from a direct query. Every database read is no-tracking.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities.Accounting;
using RenreRa.Domain.Entities.Banking;
using RenreRa.Domain.Entities.Contacts;
using RenreRa.Domain.Entities.Inventory;
using RenreRa.Domain.Entities.Operations;
using RenreRa.Domain.Entities.Payroll;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Revenue is taken from lines of posted invoices in the given financial year and optional date
    /// range. Cost is taken from all of the company's process cost logs. Both are summed per
    /// process id.
    /// </summary>
    public async Task<IReadOnlyList<ProfitabilityRowDto>> GetProcessProfitabilityAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        // Gather revenue from invoices by process.
        IQueryable<BillingInvoice> invQuery = _db.BillingInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId && i.DocumentStatus == DocumentStatus.Posted);
        if (fromDate is not null) invQuery = invQuery.Where(i => i.InvoiceDate >= fromDate.Value);
        if (toDate is not null) invQuery = invQuery.Where(i => i.InvoiceDate <= toDate.Value);

        // The join keeps only lines whose invoice passed the header filters. The projection
        // returns the line alone.
        IQueryable<BillingInvoiceLine> invLineQuery = _db.BillingInvoiceLines.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Join(invQuery, l => l.BillingInvoiceId, i => i.Id, (l, i) => l);

        // Each line counts its base amount when set, else its line amount. The nullable cast makes
        // an empty sum come back as null, which is then turned into zero.
        var revenueRows = await invLineQuery
            .GroupBy(l => l.ProcessId)
            .Select(g => new
            {
                ProcessId = g.Key,
                Revenue = g.Sum(x => (decimal?)(x.BaseAmount ?? x.LineAmount)) ?? 0m
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Gather cost from process cost logs by process.
        IQueryable<ProcessCostLog> costQuery = _db.ProcessCostLogs.AsNoTracking()
            .Where(c => c.CompanyId == companyId);

        var costRows = await costQuery
            .GroupBy(c => c.ProcessId)
            .Select(g => new
            {
                ProcessId = g.Key,
                Cost = g.Sum(x => (decimal?)x.TotalAmount) ?? 0m
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Union already removes duplicates. A process that has revenue but no cost logs, or cost
        // but no revenue, still gets a row, with zero for the missing side.
        var processIds = revenueRows.Select(r => r.ProcessId)
            .Union(costRows.Select(r => r.ProcessId))
            .Distinct()
            .ToArray();

        // Ids with no matching process fall back to code "NA" and name "Unclassified" when the
        // rows are built.
        var names = await _db.Processes.AsNoTracking()
            .Where(p => processIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToDictionaryAsync(p => p.Id, cancellationToken)
            .ConfigureAwait(false);

        var rows = new List<ProfitabilityRowDto>(processIds.Length);
        foreach (var pid in processIds)
        {
            var revenue = revenueRows.FirstOrDefault(r => r.ProcessId == pid)?.Revenue ?? 0m;
            var cost = costRows.FirstOrDefault(r => r.ProcessId == pid)?.Cost ?? 0m;
            var margin = revenue - cost;
            // With revenue 200 and cost 150, the margin is 50 and the percent is 25.00. Zero
            // revenue gives 0 percent rather than a division by zero.
            var marginPercent = revenue == 0m ? 0m : Math.Round((margin / revenue) * 100m, 2);

            rows.Add(new ProfitabilityRowDto(
                pid,
                names.TryGetValue(pid, out var p) ? p.Code : "NA",
                names.TryGetValue(pid, out var p2) ? p2.Name : "Unclassified",
                revenue,
                cost,
                margin,
                marginPercent));
        }

        // Sorting by margin amount puts loss-making processes last.
        return rows.OrderByDescending(r => r.MarginAmount).ToList();
    }

    /// <summary>
    /// Spend counts posting lines tagged with a supplier whose posting date falls inside the
    /// financial year's start and end dates.
    /// </summary>
    public async Task<IReadOnlyList<SupplierAnalyticsRowDto>> GetSupplierAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        // Supplier spend from ACCOUNT POSTING LINES to supplier parties.
        IQueryable<AccountPostingLine> spendQuery = _db.AccountPostingLines.AsNoTracking()
            .Where(l => l.CompanyId == companyId && l.SupplierId != null);

        // Limit by FY containing posting dates.
        spendQuery = spendQuery.Where(l => _db.FinancialYears.Any(f => f.Id == financialYearId
            && l.PostingDate >= f.StartDate
            && l.PostingDate <= f.EndDate));

        // The optional bounds only narrow the range further inside the financial year.
        if (fromDate is not null) spendQuery = spendQuery.Where(l => l.PostingDate >= fromDate.Value);
        if (toDate is not null) spendQuery = spendQuery.Where(l => l.PostingDate <= toDate.Value);

        // Spend per supplier is debits minus credits. For example, a debit of 1000 and a credit of
        // 300 give 700.
        var spendRows = await spendQuery
            .GroupBy(l => l.SupplierId!.Value)
            .Select(g => new
            {
                SupplierId = g.Key,
                TotalSpend = g.Sum(x => (decimal?)x.DebitAmount - (decimal?)x.CreditAmount) ?? 0m
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Only suppliers with posting lines in range get rows. Outstanding balances for other
        // suppliers are dropped.
        var supplierIds = spendRows.Select(r => r.SupplierId).Distinct().ToArray();
        var supplierNames = await _db.Parties.AsNoTracking()
            .Where(p => supplierIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name ?? "Unknown", cancellationToken)
            .ConfigureAwait(false);

        // Outstanding from Banking outstanding queries.
        var outstanding = await _banking.GetPartyOutstandingAsync(companyId, PartyType.Supplier, cancellationToken)
            .ConfigureAwait(false);
        // Several outstanding entries for one counterparty are summed into a single total.
        var outstandingBySupplier = outstanding
            .GroupBy(x => x.CounterpartyId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.OutstandingAmount));

        var rows = new List<SupplierAnalyticsRowDto>(supplierIds.Length);
        foreach (var sid in supplierIds)
        {
            var spend = spendRows.FirstOrDefault(r => r.SupplierId == sid)?.TotalSpend ?? 0m;
            // A supplier with no outstanding entry gets zero.
            var outs = outstandingBySupplier.TryGetValue(sid, out var v) ? v : 0m;
            // The last value is spend divided by outstanding, with any outstanding below 1
            // (including zero or negative) treated as 1. Spend 700 with outstanding 350 gives
            // 2.0000, and with outstanding 0 it gives 700.0000.
            rows.Add(new SupplierAnalyticsRowDto(
                sid,
                supplierNames.TryGetValue(sid, out var name) ? name : "Unknown",
                spend,
                outs,
                Math.Round(spend / Math.Max(outs, 1m), 4)));
        }

        return rows.OrderByDescending(r => r.TotalSpend).ToList();
    }
}
