using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Constants;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    public async Task<IReadOnlyList<ItemAnalyticsRowDto>> GetItemAnalyticsAsync(long companyId, DateOnly? fromDate, DateOnly? toDate, int fastMovingMinTxns, long financialYearId, CancellationToken cancellationToken = default(CancellationToken))
    {
        var reportRows = await _reporting.GetItemWiseReportAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);

        // The invoice filter ignores financialYearId, so counts cover only the company, posted
        // status and date range; null bounds leave that side open.
        var invoiceLinks = await _db.SalesInvoiceItems
            .Where(sii => _db.SalesInvoices.Any(si =>
                si.Id == sii.InvoiceId
                && si.CompanyId == companyId
                && si.Status == InvoiceStatus.Posted
                && (fromDate == null || si.InvoiceDate >= fromDate.Value)
                && (toDate == null || si.InvoiceDate <= toDate.Value)))
            .Select(sii => new { sii.ItemId, sii.InvoiceId })
            .ToListAsync(cancellationToken);

        // An item can appear on several lines of one invoice, so invoice IDs are made distinct
        // before counting; an item on three lines of one invoice and one line of another counts 2.
        var txnByItem = invoiceLinks
            .GroupBy(r => r.ItemId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.InvoiceId).Distinct().Count());

        // Output follows the report's rows, and items absent from txnByItem are handled in
        // BuildItemAnalyticsRow.
        return reportRows
            .Select(row => BuildItemAnalyticsRow(row, txnByItem, fastMovingMinTxns))
            .ToList();
    }
}
