/*
 * Builds a quantity-only, godown-by-item stock report for one company. The net balance for each
 * (godown, item) pair is summed in the database, and zero balances are dropped. Godown names, item
 * details and unit short names are then fetched in two batched queries. These are joined to the
 * groups in memory and sorted by godown name, then item name.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    /// <summary>
    /// Godown-wise Stock Report: running stock (inward − outward) from stock ledger grouped by godown + item.
    /// Quantity-only.
    /// </summary>
    public async Task<IReadOnlyList<GodownStockRowDto>> GetGodownStockAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Group at the database level — only the aggregated (godown, item) net rows come back, not every ledger line.
        var groups = await _db.StockLedgers
            .Where(s => s.CompanyId == companyId && s.GodownId != null)
            .GroupBy(s => new { s.GodownId, s.ItemId })
            .Select(g => new
            {
                g.Key.GodownId,
                g.Key.ItemId,
                Net = g.Sum(x => x.QtyIn) - g.Sum(x => x.QtyOut)
            })
            .Where(x => x.Net != 0)
            .ToListAsync(cancellationToken);

        // Returning early skips both lookup queries when no pair holds non-zero stock.
        if (groups.Count == 0) return Array.Empty<GodownStockRowDto>();

        // The ledger query excluded null godowns, so `.Value` cannot throw here.
        var godownIds = groups.Select(m => m.GodownId!.Value).Distinct().ToList();
        var itemIds = groups.Select(m => m.ItemId).Distinct().ToList();
        var godownNames = await _db.Godowns.Where(g => godownIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
        // The inner join with units drops items whose unit row is missing. Such items then fall
        // back to name "—" and Id 0.
        var items = await _db.Items.Where(i => itemIds.Contains(i.Id))
                                   .Join(_db.Units, i => i.UnitId, u => u.Id, (i, u) => new { i.Id, i.Code, i.Name, UnitShortName = u.ShortName })
                                   .ToDictionaryAsync(x => x.Id, cancellationToken);

        // For example, godown 3 and item 7 with inward 10 and outward 4 yield a row with Net 6. An
        // unknown godown shows as "—".
        return groups
            .Select(m => new{ m, GodownName = godownNames.GetValueOrDefault(m.GodownId!.Value, "—"), Item = items.GetValueOrDefault(m.ItemId, new { Id = 0L, Code = "", Name = "—", UnitShortName = "" }) })
            .OrderBy(x => x.GodownName).ThenBy(x => x.Item.Name)
            .Select(x => new GodownStockRowDto(x.m.GodownId!.Value, x.GodownName, x.Item.Id, x.Item.Code, x.Item.Name, x.Item.UnitShortName, x.m.Net))
            .ToList();
    }
}
