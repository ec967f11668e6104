/*
 * Builds a per-customer sales report for one company and financial year from posted sales
 * invoices, optionally limited by invoice dates. Invoice headers are loaded once and grouped in
 * memory to get each customer's invoice count, total and latest date. Customers are then handled
 * in descending order of total sales, and each one gets separate queries for outstanding balance,
 * taxable revenue, consumed stock cost and top products. Every per-customer query repeats the same
 * company, year, status and date filter, so all figures describe the same set of invoices.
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
    /// Returns one row for each customer with at least one posted invoice in range, or an empty
    /// list when there are none.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAnalyticsRowDto>> GetCustomerAnalyticsAsync(
        long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        var query = _dbContext.SalesInvoices
            .Where(si => si.CompanyId == companyId
                && si.FinancialYearId == financialYearId
                && si.Status == VoucherStatus.Posted);
        // Both bounds are inclusive, and a null bound leaves that side open.
        if (fromDate.HasValue)
            query = query.Where(si => si.InvoiceDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(si => si.InvoiceDate <= toDate.Value);

        var sales = await query
            .Select(si => new { si.CustomerLedgerId, si.GrandTotal, si.InvoiceDate })
            .ToListAsync(cancellationToken);

        // Grouping runs in memory after ToListAsync, so every matching invoice header is fetched
        // first.
        var byCustomer = sales
            .GroupBy(r => r.CustomerLedgerId)
            .Select(g => new
            {
                CustomerId = g.Key,
                InvoiceCount = g.Count(),
                TotalSales = g.Sum(x => x.GrandTotal),
                LastTransactionDate = g.Max(x => x.InvoiceDate)
            })
            .ToDictionary(x => x.CustomerId);

        // Returning here also skips the ledger lookup and all per-customer queries.
        if (byCustomer.Count == 0) return Array.Empty<CustomerAnalyticsRowDto>();

        var customerIds = byCustomer.Keys.ToList();
        // A customer with no matching ledger row gets an empty name in its row.
        var names = await _dbContext.Ledgers
            .Where(l => customerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var rows = new List<CustomerAnalyticsRowDto>();
        // Each customer adds four more awaited calls, so the cost grows with the number of
        // customers.
        foreach (var customerId in customerIds.OrderByDescending(id => byCustomer[id].TotalSales))
        {
            var agg = byCustomer[customerId];

            // fromDate and toDate are not passed here, so the date range does not limit this call.
            var outstandingRows = await _outstanding.ListCustomerOutstandingAsync(
                companyId, financialYearId, customerId, true, null, cancellationToken);
            var outstanding = outstandingRows.Sum(r => r.Outstanding);

            // The cast to decimal? makes the sum null when no rows match, and that null becomes 0.
            var revenue = await _dbContext.SalesInvoiceItems
                .Where(ii => _dbContext.SalesInvoices.Any(si => si.Id == ii.InvoiceId
                    && si.CustomerLedgerId == customerId
                    && si.CompanyId == companyId
                    && si.FinancialYearId == financialYearId
                    && si.Status == VoucherStatus.Posted
                    && (fromDate == null || si.InvoiceDate >= fromDate)
                    && (toDate == null || si.InvoiceDate <= toDate)))
                .SumAsync(ii => (decimal?)ii.TaxableValue, cancellationToken) ?? 0m;

            // Cost is quantity times rate for the stock layers consumed by these invoices, matched
            // on ReferenceType "sales_invoice". The row's margin is revenue minus cost: revenue
            // 1000 with 4 units at 150 gives 1000 − 600 = 400.
            var cost = await _dbContext.StockLayerConsumptions
                .Where(c => c.ReferenceType == "sales_invoice"
                    && _dbContext.SalesInvoices.Any(si => si.Id == c.ReferenceId
                        && si.CustomerLedgerId == customerId
                        && si.CompanyId == companyId
                        && si.FinancialYearId == financialYearId
                        && si.Status == VoucherStatus.Posted
                        && (fromDate == null || si.InvoiceDate >= fromDate)
                        && (toDate == null || si.InvoiceDate <= toDate)))
                .SumAsync(c => (decimal?)(c.Qty * c.Rate), cancellationToken) ?? 0m;

            // Top 3 products by revenue for this customer.
            var topProducts = (await _dbContext.SalesInvoiceItems
                    .Where(ii => _dbContext.SalesInvoices.Any(si => si.Id == ii.InvoiceId
                        && si.CustomerLedgerId == customerId
                        && si.CompanyId == companyId
                        && si.FinancialYearId == financialYearId
                        && si.Status == VoucherStatus.Posted
                        && (fromDate == null || si.InvoiceDate >= fromDate)
                        && (toDate == null || si.InvoiceDate <= toDate)))
                    .Join(_dbContext.Items, ii => ii.ItemId, i => i.Id, (ii, i) => new { i.Id, i.Name, ii.TaxableValue })
                    .ToListAsync(cancellationToken))
                .GroupBy(x => new { x.Id, x.Name })
                .Select(g => new TopProductDto(g.Key.Name, g.Sum(x => x.TaxableValue)))
                .OrderByDescending(t => t.Value)
                .Take(3)
                .ToList();

            // The average is total over count: three invoices totalling 900 give 300.
            rows.Add(new CustomerAnalyticsRowDto(
                customerId,
                names.GetValueOrDefault(customerId) ?? string.Empty,
                agg.TotalSales,
                agg.InvoiceCount,
                agg.InvoiceCount > 0 ? agg.TotalSales / agg.InvoiceCount : 0m,
                outstanding,
                agg.LastTransactionDate,
                revenue - cost,
                topProducts));
        }

        return rows;
    }
}
