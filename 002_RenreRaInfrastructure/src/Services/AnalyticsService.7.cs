using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence.DbContext;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    // ---------------------------------------------------------------------
    // Service 1: GetPeriodSummaryAsync
    // ---------------------------------------------------------------------
    public async Task<PeriodSummaryDto> GetPeriodSummaryAsync(long companyId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        // Both date bounds are inclusive. With no matching rows the nullable sum yields null, so
        // the result falls back to 0.
        var salesTotal = await _ctx.SalesInvoices
            .Where(si => si.CompanyId == companyId &&
                         (int)si.Status == 1 &&
                         si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
            .SumAsync(si => si.GrandTotal, cancellationToken) ?? 0;

        var purchasesTotal = await _ctx.PurchaseInvoices
            .Where(pi => pi.CompanyId == companyId &&
                         (int)pi.Status == 1 &&
                         pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
            .SumAsync(pi => pi.GrandTotal, cancellationToken) ?? 0;

        // Consumption rows are not filtered by company here; the join to sales invoices limits
        // them to this company's invoices with status 1, and only rows tagged "sales_invoice"
        // count.
        var cogsFromLayers = await _ctx.StockLayerConsumptions
            .Where(c => c.ReferenceType == "sales_invoice"
                        && c.TxnDate >= fromDate && c.TxnDate <= toDate)
            .Join(_ctx.SalesInvoices,
                  c => c.ReferenceId,
                  si => si.Id,
                  (c, si) => new { c, si })
            .Where(x => x.si.CompanyId == companyId && (int)x.si.Status == 1)
            .SumAsync(x => (decimal?)(x.c.Qty * x.c.Rate), cancellationToken) ?? 0;

        // Only entries with entry type 0 on ledgers of type 5 are summed, and only those with
        // status 1.
        var expensesOpex = await _ctx.VoucherEntries
            .Where(ve => ve.CompanyId == companyId &&
                         (int)ve.Status == 1 &&
                         (int)ve.EntryType == 0 &&
                         ve.VoucherDate >= fromDate && ve.VoucherDate <= toDate)
            .Join(_ctx.Ledgers,
                  ve => ve.LedgerId,
                  l => l.Id,
                  (ve, l) => new { ve.Amount, l.LedgerType })
            .Where(x => (int)x.LedgerType == 5)
            .SumAsync(x => (decimal?)x.Amount, cancellationToken) ?? 0;

        // Purchases are reported but take no part in profit. For example, sales 1000, cost of
        // goods sold 600 and opex 150 give gross 400 and net 250.
        var grossProfit = salesTotal - cogsFromLayers;
        var netProfit   = grossProfit - expensesOpex;

        return new PeriodSummaryDto(
            Sales       : salesTotal,
            Purchases   : purchasesTotal,
            GrossProfit : grossProfit,
            Opex        : expensesOpex,
            NetProfit   : netProfit);
    }
}
