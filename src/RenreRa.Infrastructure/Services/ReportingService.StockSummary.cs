/*
 * Builds a per-item stock report for one company by pairing a quantity computed from the stock
 * ledger with the valuation service's quantity, value and average rate. Active items are loaded
 * with their unit short names and sorted by name. Ledger movements are then netted per item in a
 * single grouped query, and the valuation service is called once per item.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    public async Task<IReadOnlyList<StockSummaryRowDto>> GetStockSummaryAsync(long companyId, CancellationToken cancellationToken)
    {
        var items = await _db.Items.Where(i => i.CompanyId == companyId && i.IsActive)
            .Join(_db.Units, i => i.UnitId, u => u.Id, (i, u) => new { i.Id, i.Code, i.Name, i.OpeningQty, UnitShortName = u.ShortName })
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);

        // Ledger rows are not filtered to active items. An item with no ledger rows has no key in
        // this dictionary.
        var moves = await _db.StockLedgers.Where(s => s.CompanyId == companyId)
            .GroupBy(s => s.ItemId)
            .Select(g => new { ItemId = g.Key, Net = g.Sum(x => x.QtyIn) - g.Sum(x => x.QtyOut) })
            .ToDictionaryAsync(x => x.ItemId, x => x.Net, cancellationToken);

        var rows = new List<StockSummaryRowDto>();
        foreach (var item in items)
        {
            // A missing key counts as zero net movement. For example, opening 10 with no ledger
            // rows gives 10, while opening 10 with 5 in and 3 out gives 12.
            var ledgerQty = item.OpeningQty + moves.GetValueOrDefault(item.Id, 0m);
            // Each call is awaited before the next, so valuations run one item at a time.
            var summary = await _valuation.GetValuationSummaryAsync(companyId, item.Id, null, cancellationToken);
            rows.Add(new StockSummaryRowDto(item.Id, item.Code, item.Name, item.UnitShortName, ledgerQty, summary.Qty, summary.Value, summary.AvgRate));
        }

        return rows;
    }
}
