using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Cross-ledger report engine.
/// </summary>
public sealed partial class ReportingService : IReportingService
{
    /// <summary>
    /// Only posted documents (status 1) within the financial year count; a null bound leaves that
    /// side of the range open.
    /// </summary>
    public async Task<IReadOnlyList<ItemWiseReportRowDto>> GetItemWiseReportAsync(
        long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default)
    {
        var items = await _db.Items
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync(cancellationToken);
        var yearStart = await _db.FinancialYears.Where(f => f.Id == financialYearId).Select(f => f.StartDate).FirstAsync(cancellationToken);

        var rows = new List<ItemWiseReportRowDto>(items.Count);
        // Each item costs seven database round trips plus a valuation
        // call, so run time grows linearly with the active item count.
        foreach (var item in items)
        {
            // Grouping on a constant folds all matching lines into one aggregate row; when none
            // match the query yields null and the fallback supplies zero quantity and value.
            var pStats = await _db.PurchaseInvoiceItems
                .Where(pii => pii.ItemId == item.Id && _db.PurchaseInvoices.Any(pi => pi.Id == pii.InvoiceId && pi.CompanyId == companyId && pi.FinancialYearId == financialYearId && pi.Status == VoucherStatus.Posted && (fromDate == null || pi.InvoiceDate >= fromDate.Value) && (toDate == null || pi.InvoiceDate <= toDate.Value)))
                .GroupBy(x => 1)
                .Select(g => new { Qty = g.Sum(x => x.Qty), Value = g.Sum(x => x.TaxableValue) })
                .FirstOrDefaultAsync(cancellationToken) ?? new { Qty = 0m, Value = 0m };

            var sStats = await _db.SalesInvoiceItems
                .Where(sii => sii.ItemId == item.Id && _db.SalesInvoices.Any(si => si.Id == sii.InvoiceId && si.CompanyId == companyId && si.FinancialYearId == financialYearId && si.Status == VoucherStatus.Posted && (fromDate == null || si.InvoiceDate >= fromDate.Value) && (toDate == null || si.InvoiceDate <= toDate.Value)))
                .GroupBy(x => 1)
                .Select(g => new { Qty = g.Sum(x => x.Qty), Value = g.Sum(x => x.TaxableValue) })
                .FirstOrDefaultAsync(cancellationToken) ?? new { Qty = 0m, Value = 0m };

            var sRetStats = await _db.SalesReturnItems
                .Where(sri => sri.ItemId == item.Id && _db.SalesReturns.Any(sr => sr.Id == sri.ReturnId && sr.CompanyId == companyId && sr.FinancialYearId == financialYearId && sr.Status == VoucherStatus.Posted && (fromDate == null || sr.ReturnDate >= fromDate.Value) && (toDate == null || sr.ReturnDate <= toDate.Value)))
                .GroupBy(x => 1)
                .Select(g => new { Qty = g.Sum(x => x.Qty), Value = g.Sum(x => x.TaxableValue) })
                .FirstOrDefaultAsync(cancellationToken) ?? new { Qty = 0m, Value = 0m };

            var pRetStats = await _db.PurchaseReturnItems
                .Where(pri => pri.ItemId == item.Id && _db.PurchaseReturns.Any(pr => pr.Id == pri.ReturnId && pr.CompanyId == companyId && pr.FinancialYearId == financialYearId && pr.Status == VoucherStatus.Posted && (fromDate == null || pr.ReturnDate >= fromDate.Value) && (toDate == null || pr.ReturnDate <= toDate.Value)))
                .GroupBy(x => 1)
                .Select(g => new { Qty = g.Sum(x => x.Qty), Value = g.Sum(x => x.TaxableValue) })
                .FirstOrDefaultAsync(cancellationToken) ?? new { Qty = 0m, Value = 0m };

            // Current valuation is requested with no date, so the stock value ignores the report's
            // date range while the quantities honour it.
            var valSummary = await _valuation.GetValuationSummaryAsync(companyId, item.Id, null, cancellationToken);
            
            // The opening is the quantity carried to fromDate, or to the year's start without one, as the stock ledger report counts it.
            var openingQty = item.OpeningQty + await _db.StockLedgers.Where(s => s.CompanyId == companyId && s.ItemId == item.Id && s.TxnDate < (fromDate ?? yearStart))
                .SumAsync(s => s.QtyIn - s.QtyOut, cancellationToken);
            // Closing quantity adds opening stock and purchases and customer returns, then removes
            // sales and supplier returns. Example: 10 + 50 - 30 - 5 + 2 = 27.
            var closingQty = openingQty + pStats.Qty - sStats.Qty - pRetStats.Qty + sRetStats.Qty;
            
            // Layers are filtered by company and item here because consumption rows are tied to
            // them only through the layer id. A cancelled invoice keeps its consumption rows, so
            // only those of posted invoices count.
            var sCogs = await _db.StockLayerConsumptions
                .Where(c => c.ReferenceType == "sales_invoice" && _db.StockCostLayers.Any(l => l.Id == c.LayerId && l.CompanyId == companyId && l.ItemId == item.Id) && (fromDate == null || c.TxnDate >= fromDate.Value) && (toDate == null || c.TxnDate <= toDate.Value)
                    && _db.SalesInvoices.Any(si => si.Id == c.ReferenceId && si.FinancialYearId == financialYearId && si.Status == VoucherStatus.Posted))
                .SumAsync(c => c.Qty * c.Rate, cancellationToken);

            var returnedCost = await _db.StockCostLayers
                .Where(l => l.CompanyId == companyId && l.ItemId == item.Id && l.SourceType == StockCostLayerSourceType.Return
                    && _db.SalesReturns.Any(sr => sr.Id == l.SourceReferenceId && sr.FinancialYearId == financialYearId) && (fromDate == null || l.TxnDate >= fromDate.Value) && (toDate == null || l.TxnDate <= toDate.Value))
                .SumAsync(l => l.QtyOriginal * l.Rate, cancellationToken);

            // Net cost of goods for the item: cost drawn from stock layers by sales invoices, less
            // the cost of layers with source type Return. Example: 30 units consumed at 10 (300) and 5
            // units layered at 10 (50) give an adjustment of 250.
            var sAdj = sCogs - returnedCost;
            // Gross profit is net sales value less the cost adjustment, so with sales 500, sales
            // returns 40 and adjustment 250 it is 210.
            var grossProfit = sStats.Value - sRetStats.Value - sAdj;

            rows.Add(new ItemWiseReportRowDto(
                item.Id, item.Code, item.Name, openingQty,
                pStats.Qty, pStats.Value,
                sStats.Qty, sStats.Value,
                sRetStats.Qty, sRetStats.Value,
                pRetStats.Qty, pRetStats.Value,
                closingQty, valSummary.Value,
                sAdj, grossProfit));
        }
        return rows;
    }
}
