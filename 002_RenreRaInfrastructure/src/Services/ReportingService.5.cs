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

        // With no non-zero (godown, item) net, return before the name and item lookups so that no
        // empty Contains query is sent.
        if (groups.Count == 0) return Array.Empty<GodownStockRowDto>();

        // GodownId is non-null here because the ledger query filters out rows without a godown, so
        // .Value cannot throw.
        var godownIds = groups.Select(m => m.GodownId!.Value).Distinct().ToList();
        var itemIds = groups.Select(m => m.ItemId).Distinct().ToList();
        var godownNames = await _db.Godowns.Where(g => godownIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
        // The inner join drops items whose UnitId has no matching unit; such rows fall back to the
        // "—" placeholder item below.
        var items = await _db.Items.Where(i => itemIds.Contains(i.Id))
                                   .Join(_db.Units, i => i.UnitId, u => u.Id, (i, u) => new { i.Id, i.Code, i.Name, UnitShortName = u.ShortName })
                                   .ToDictionaryAsync(x => x.Id, cancellationToken);

        // A missing godown or item is still listed under "—" with item Id 0, never dropped, so
        // every non-zero net row appears. Sorting is by display name, so placeholder rows sort
        // together.
        return groups
            .Select(m => new{ m, GodownName = godownNames.GetValueOrDefault(m.GodownId!.Value, "—"), Item = items.GetValueOrDefault(m.ItemId, new { Id = 0L, Code = "", Name = "—", UnitShortName = "" }) })
            .OrderBy(x => x.GodownName).ThenBy(x => x.Item.Name)
            .Select(x => new GodownStockRowDto(x.m.GodownId!.Value, x.GodownName, x.Item.Id, x.Item.Code, x.Item.Name, x.Item.UnitShortName, x.m.Net))
            .ToList();
    }

    /// <summary>
    /// Item-wise Report: per item over the date range — Opening / Inward / Outward / Closing Qty plus the
    /// value columns.
    /// Opening = signed net movement of entries strictly before <c>fromDate</c>.
    /// </summary>
    public async Task<IReadOnlyList<ItemWiseReportRowDto>> GetItemWiseReportAsync(long companyId, long financialYearId,
                                                                                  DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default)
    {
        // Only active items get a row; movements of inactive items are left out of this report.
        var items = await _db.Items.Where(i => i.CompanyId == companyId && i.IsActive)
                                   .OrderBy(i => i.Name).ToListAsync(cancellationToken);
        var rows = new List<ItemWiseReportRowDto>();
        // NOTE: this loop is sequential, so the per-item value summary / full-year quantity queries can't
        //       run concurrently on the service's single DbContext (it would throw — one operation at a
        //       time).
        foreach (var it in items)
        {
            // Builds the shared filter with company and financial year fixed from the outer call;
            // only the range and item vary per query.
            StockReportFilters Filters(DateOnly? from, DateOnly? to, long? itemId = null, long? ledgerGroupId = null,
                long? stockCategoryId = null, long? godownId = null)
                => new(companyId, financialYearId, from, to, itemId, ledgerGroupId, stockCategoryId, godownId);
            // Opening quantity is not limited to the financial year: it sums every entry for the
            // item dated before fromDate. With no fromDate, opening is zero.
            var opening = fromDate is null
                ? 0m
                : await _db.StockLedgers.Where(s => s.CompanyId == companyId && s.ItemId == it.Id
                                                  && s.VoucherDate < fromDate.Value).SumAsync(s => s.QtyIn - s.QtyOut, cancellationToken);
            // Each item runs several queries in turn (two sums, up to two valuations), so cost
            // grows linearly with the active item count.
            var inward = await _db.StockLedgers.Where(Filters(fromDate, toDate, itemId: it.Id).Apply()).SumAsync(s => s.QtyIn, cancellationToken);
            var outward = await _db.StockLedgers.Where(Filters(fromDate, toDate, itemId: it.Id).Apply()).SumAsync(s => s.QtyOut, cancellationToken);

            // Value columns — full year, item-wise (ValuationBasis per item); Closing = Opening + Inwards − Consumption.
            var openingVals = fromDate is null ? new ValuationSummary(0, 0, 0, "FIFO", 0m)
                : await CalculateAsync(Filters(null, fromDate.Value.AddDays(-1), itemId: it.Id), cancellationToken);
            // Value columns use the whole year regardless of fromDate/toDate, while the quantity
            // columns use the chosen range.
            var fullYear = await CalculateAsync(Filters(null, null, itemId: it.Id), cancellationToken);
            rows.Add(new ItemWiseReportRowDto(it.Id, it.Code, it.Name, it.UnitId, it.DefaultGodownId, it.HasBatches, it.ValuationBasis,
                opening, inward, outward, opening + inward - outward, openingVals.Value, fullYear.InwardValue, fullYear.Consumption, fullYear.Value));
        }
        // Rows keep item-name order from the initial query.
        return rows;
    }
}
