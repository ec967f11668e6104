/*
 * Builds per-item analytics by joining the item-wise report with a count of distinct posted sales
 * invoices per item, then grading each item's movement and gross margin. GetItemAnalyticsAsync
 * loads the report rows, collects invoice line links for the same filters, and groups them into a
 * per-item invoice count. It passes each row through BuildItemAnalyticsRow, then sorts by sales
 * value and keeps the first topN.
 */
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// A topN of zero or less makes Take return an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ItemAnalyticsRowDto>> GetItemAnalyticsAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, int topN, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Items on five or more distinct invoices count as Fast, and items on one to four count as
        // Slow.
        const int fastMovingMinTxns = 5;
        var reportRows = await _reporting.GetItemWiseReportAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);

        // Counts cover the company, financial year, posted status and date range; null bounds
        // leave that side open.
        var invoiceLinks = await _dbContext.SalesInvoiceItems
            .Where(sii => _dbContext.SalesInvoices.Any(si =>
                si.Id == sii.InvoiceId
                && si.CompanyId == companyId
                && si.FinancialYearId == financialYearId
                && si.Status == VoucherStatus.Posted
                && (fromDate == null || si.InvoiceDate >= fromDate.Value)
                && (toDate == null || si.InvoiceDate <= toDate.Value)))
            .Select(sii => new { sii.ItemId, sii.InvoiceId })
            .ToListAsync(cancellationToken);

        // Distinct counts an invoice once even when it has several lines for the same item; for
        // example, two lines of item 3 on invoice 7 give a count of 1.
        var txnByItem = invoiceLinks
            .GroupBy(r => r.ItemId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.InvoiceId).Distinct().Count());

        // Rows are ranked by sales value and cut to topN; items absent from txnByItem are handled in
        // BuildItemAnalyticsRow.
        return reportRows
            .Select(row => BuildItemAnalyticsRow(row, txnByItem, fastMovingMinTxns))
            .OrderByDescending(row => row.SalesValue)
            .Take(topN)
            .ToList();
    }

    private static ItemAnalyticsRowDto BuildItemAnalyticsRow(ItemWiseReportRowDto row, Dictionary<long, int> txnByItem, int fastMovingMinTxns)
    {
        // Items with no posted invoice line get 0 here and so become NonMoving.
        var txns = txnByItem.GetValueOrDefault(row.ItemId);
        var movement = txns == 0
            ? ItemMovement.NonMoving
            : txns >= fastMovingMinTxns
                ? ItemMovement.Fast
                : ItemMovement.Slow;

        // Margin is null when sales value is zero or negative, which avoids dividing by zero;
        // profit 250 on sales 1000 gives 25.00.
        var marginPct = row.SalesValue > 0
            ? Math.Round(row.GrossProfit / row.SalesValue * 100m, 2)
            : (decimal?)null;

        // Arguments are positional, so their order must match the DTO's constructor.
        return new ItemAnalyticsRowDto(
            row.ItemId,
            row.Code,
            row.Name,
            row.OpeningQty,
            row.PurchaseQty,
            row.PurchaseValue,
            row.SalesQty,
            row.SalesValue,
            row.SalesReturnQty,
            row.SalesReturnValue,
            row.PurchaseReturnQty,
            row.PurchaseReturnValue,
            row.ClosingQty,
            row.ClosingValue,
            row.Cogs,
            row.GrossProfit,
            txns,
            movement,
            marginPct);
    }
}
