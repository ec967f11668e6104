/*
 * Computes per-group revenue and cost for posted sales in one company and financial year, grouped
 * by item, category, customer or invoice. Revenue lines and cost consumptions are loaded in two
 * separate queries, and category names in a third. Each set is then keyed in memory with the same
 * id scheme. The two sets are matched by id, so a group with revenue but no cost gets zero cost.
 */
namespace RenreRa.Infrastructure.Services;

using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

/// <summary>
/// Custom/jewellery-shop profitability analytics. Revenue comes from the taxable value of
/// sales invoice lines. Cost comes from the stock-layer consumptions posted against those
/// sales invoices (quantity x rate). Category rollup resolves item_categories in one
/// batched query.
/// </summary>
public sealed partial class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// The grouping choice is checked only after the revenue query has run, so an unknown groupBy
    /// still costs one database round trip before it throws.
    /// </summary>
    public async Task<IReadOnlyList<ProfitabilityRowDto>> GetProfitabilityAsync(
        long companyId, long financialYearId, ProfitabilityGroupBy groupBy,
        DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        // The filter keeps only lines of posted invoices for this company and financial year,
        // inside the optional inclusive date range. A null bound leaves that side open.
        var rows = await _dbContext.SalesInvoiceItems
            .Where(sii => _dbContext.SalesInvoices.Any(si => si.Id == sii.InvoiceId
                && si.CompanyId == companyId && si.FinancialYearId == financialYearId
                && si.Status == VoucherStatus.Posted
                && (fromDate == null || si.InvoiceDate >= fromDate.Value)
                && (toDate == null || si.InvoiceDate <= toDate.Value)))
            .Join(_dbContext.SalesInvoices, sii => sii.InvoiceId, si => si.Id, (sii, si) => new { sii, si })
            .Join(_dbContext.Ledgers, x => x.si.CustomerLedgerId, l => l.Id,
                (x, l) => new { x.sii, x.si, CustomerName = l.Name })
            .Join(_dbContext.Items, x => x.sii.ItemId, i => i.Id, (x, i) => new
            {
                TaxableValue = x.sii.TaxableValue,
                ItemId = i.Id,
                ItemName = i.Name,
                CategoryId = i.CategoryId,
                InvoiceId = x.si.Id,
                x.si.InvoiceNumber,
                CustomerId = x.si.CustomerLedgerId,
                x.CustomerName,
            })
            .ToListAsync(cancellationToken);

        // Only distinct non-null ids are collected, so the names lookup stays small. If no line
        // has a category, the list is empty and the dictionary comes back empty.
        var categoryIds = rows.Where(r => r.CategoryId != null).Select(r => r.CategoryId!.Value).Distinct().ToList();
        var categoryNames = await _dbContext.ItemCategories.Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        // Each line is reduced to an (id, name, revenue) tuple for the chosen grouping. Lines with
        // no category get id 0 and the name "Uncategorized". A category id with no matching name
        // row keeps its id but gets an empty name.
        IEnumerable<(long Id, string Name, decimal Revenue)> keyed = groupBy switch
        {
            ProfitabilityGroupBy.Item => rows.Select(r => (r.ItemId, r.ItemName, r.TaxableValue)),
            ProfitabilityGroupBy.Category => rows.Select(r => r.CategoryId.HasValue
                ? (r.CategoryId.Value, categoryNames.TryGetValue(r.CategoryId.Value, out var n) ? n : string.Empty, r.TaxableValue)
                : ((long)0, "Uncategorized", r.TaxableValue)),
            ProfitabilityGroupBy.Customer => rows.Select(r => (r.CustomerId, r.CustomerName, r.TaxableValue)),
            ProfitabilityGroupBy.Invoice => rows.Select(r => (r.InvoiceId, r.InvoiceNumber, r.TaxableValue)),
            _ => throw new ArgumentOutOfRangeException(nameof(groupBy)),
        };

        // Grouping uses both id and name. Item 7 sold on two lines of 600 and 400 becomes one
        // tuple (7, name, 1000).
        var revenueByKey = keyed.GroupBy(t => (t.Id, t.Name))
            .Select(g => (g.Key.Id, g.Key.Name, Revenue: g.Sum(x => x.Revenue))).ToList();

        // Cost: quantity x rate of every stock-layer consumption posted against a
        // confirmed sales invoice of this company and period.
        var cogsRows = await _dbContext.StockLayerConsumptions
            .Where(c => c.ReferenceType == "sales_invoice")
            .Join(_dbContext.StockCostLayers, c => c.LayerId, sc => sc.Id, (c, sc) => new { c, sc })
            .Where(x => x.sc.CompanyId == companyId)
            .Join(_dbContext.SalesInvoices, x => x.c.ReferenceId, si => si.Id, (x, si) => new { x.c, x.sc, si })
            .Where(x => x.si.FinancialYearId == financialYearId
                && x.si.Status == VoucherStatus.Posted
                && (fromDate == null || x.si.InvoiceDate >= fromDate.Value)
                && (toDate == null || x.si.InvoiceDate <= toDate.Value))
            .Join(_dbContext.Items, x => x.sc.ItemId, i => i.Id, (x, i) => new
            {
                Cost = x.c.Qty * x.c.Rate,
                ItemId = i.Id,
                CategoryId = i.CategoryId,
                InvoiceId = x.si.Id,
                CustomerId = x.si.CustomerLedgerId,
            })
            .ToListAsync(cancellationToken);

        // Cost must be keyed by the same id as revenue. A null category collapses to 0 here too,
        // so uncategorized cost lands on the "Uncategorized" row. For example, consumptions of 2 ×
        // 150 against item 7 sum to 300 under key 7.
        var cogsByKey = groupBy switch
        {
            ProfitabilityGroupBy.Item => cogsRows.GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Cost)),
            ProfitabilityGroupBy.Category => cogsRows.GroupBy(r => r.CategoryId ?? 0).ToDictionary(g => g.Key, g => g.Sum(x => x.Cost)),
            ProfitabilityGroupBy.Customer => cogsRows.GroupBy(r => r.CustomerId).ToDictionary(g => g.Key, g => g.Sum(x => x.Cost)),
            ProfitabilityGroupBy.Invoice => cogsRows.GroupBy(r => r.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(x => x.Cost)),
            _ => throw new ArgumentOutOfRangeException(nameof(groupBy)),
        };

        // Rows come only from revenue groups: cost under a key with no revenue row is dropped, and
        // a revenue row with no cost gets 0. Rows are ordered by the DTO's Profit, highest first.
        return revenueByKey.Select(g => new ProfitabilityRowDto(g.Id, g.Name, g.Revenue,
                cogsByKey.TryGetValue(g.Id, out var cogs) ? cogs : 0m))
            .OrderByDescending(row => row.Profit).ToList();
    }
}
