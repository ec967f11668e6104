/*
 * Builds a stock ledger report for one item of a company, optionally limited to one godown and a
 * date range. It first works out the opening quantity from the item's own opening stock and any
 * earlier ledger rows. It then walks the filtered rows in date order, adding a running balance to
 * each movement. The last running value becomes the closing quantity.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Exceptions;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService
{
    public async Task<StockLedgerReportDto> GetStockLedgerReportAsync(long companyId, long itemId, long? godownId,
        DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default)
    {
        // Looking up the item with the company id as well means an item from another company fails
        // with INVALID_ITEM.
        var item = await _db.Items.FirstOrDefaultAsync(i => i.Id == itemId && i.CompanyId == companyId,
            cancellationToken)
                   ?? throw new AccountingException("INVALID_ITEM",
                       $"Item #{itemId} does not belong to this company.");

        var query = _db.StockLedgers
            .Where(s => s.CompanyId == companyId && s.ItemId == itemId);
        if (godownId.HasValue)
            query = query.Where(s => s.GodownId == godownId.Value);
        if (fromDate.HasValue)
            query = query.Where(s => s.TxnDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(s => s.TxnDate <= toDate.Value);

        // Sorting by date and then by Id keeps rows from the same day in a fixed order, so the
        // running balances can be repeated.
        var entries = await query.OrderBy(s => s.TxnDate).ThenBy(s => s.Id).ToListAsync(cancellationToken);
        var godownIds = entries.Where(s => s.GodownId.HasValue).Select(s => s.GodownId!.Value).Distinct().ToList();
        // When no entry has a godown, the name lookup query is skipped.
        var godownNames = godownIds.Count == 0
            ? new Dictionary<long, string>()
            : await _db.Godowns
                .Where(g => godownIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);

        // The item's opening quantity is not tied to any godown, so it counts only when there is
        // no godown filter.
        decimal opening = !fromDate.HasValue && !godownId.HasValue ? item.OpeningQty : 0m;
        if (fromDate.HasValue)
        {
            var priorEntries = _db.StockLedgers
                .Where(s => s.CompanyId == companyId && s.ItemId == itemId && s.TxnDate < fromDate.Value);
            if (godownId.HasValue)
                priorEntries = priorEntries.Where(s => s.GodownId == godownId.Value);

            // Grouping on a constant sums all earlier rows in one query; with no earlier rows it
            // returns null, which counts as zero.
            var totals = await priorEntries
                .GroupBy(_ => 1)
                .Select(g => new { QtyIn = g.Sum(x => x.QtyIn), QtyOut = g.Sum(x => x.QtyOut) })
                .FirstOrDefaultAsync(cancellationToken);

            // For example, an opening quantity of 100 with earlier ins of 30 and outs of 10 gives
            // an opening of 120.
            opening = (!godownId.HasValue ? item.OpeningQty : 0m) + (totals?.QtyIn ?? 0m) - (totals?.QtyOut ?? 0m);
        }

        decimal running = opening;
        var movements = new List<StockLedgerMovementDto>();
        foreach (var entry in entries)
        {
            // For example, an opening of 120 and an entry with 5 in and 2 out gives a running
            // balance of 123.
            running += entry.QtyIn - entry.QtyOut;
            var godownName = entry.GodownId.HasValue
                ? godownNames.GetValueOrDefault(entry.GodownId.Value)
                : null;
            movements.Add(new StockLedgerMovementDto(entry.TxnDate, entry.TxnType, entry.QtyIn, entry.QtyOut,
                entry.Rate, godownName, entry.ReferenceType, entry.ReferenceId, running));
        }

        // With no entries in range, the closing quantity equals the opening.
        return new StockLedgerReportDto(item.Id, item.Code, item.Name, opening, movements, running);
    }
}
