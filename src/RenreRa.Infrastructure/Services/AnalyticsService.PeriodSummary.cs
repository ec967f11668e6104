/*
 * Builds a profit summary for one company over an inclusive date range by running four sequential
 * sum queries through the shared database context and then deriving gross and net profit from
 * them. Each query awaits before the next starts, since one context cannot run overlapping
 * operations.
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
    public async Task<PeriodSummaryDto> GetPeriodSummaryAsync(long companyId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        // Casting to nullable decimal makes the sum come back null when no posted invoice falls in
        // range, and the coalesce turns that into 0 instead of an error.
        var salesTotal = await _dbContext.SalesInvoices
            .Where(si => si.CompanyId == companyId &&
                         si.Status == VoucherStatus.Posted &&
                         si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
            .SumAsync(si => (decimal?)si.GrandTotal, cancellationToken) ?? 0;

        // Purchases are returned for display only and take no part in either profit figure,
        // because cost of goods comes from consumed stock layers instead.
        var purchasesTotal = await _dbContext.PurchaseInvoices
            .Where(pi => pi.CompanyId == companyId &&
                         pi.Status == VoucherStatus.Posted &&
                         pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
            .SumAsync(pi => (decimal?)pi.GrandTotal, cancellationToken) ?? 0;

        // Consumption rows are not filtered by company here; the join to sales invoices limits
        // them to this company's posted invoices, and only rows tagged "sales_invoice"
        // count.
        var cogsFromLayers = await _dbContext.StockLayerConsumptions
            .Where(c => c.ReferenceType == "sales_invoice"
                        && c.TxnDate >= fromDate && c.TxnDate <= toDate)
            .Join(_dbContext.SalesInvoices,
                  c => c.ReferenceId,
                  si => si.Id,
                  (c, si) => new { c, si })
            .Where(x => x.si.CompanyId == companyId && x.si.Status == VoucherStatus.Posted)
            .SumAsync(x => (decimal?)(x.c.Qty * x.c.Rate), cancellationToken) ?? 0;

        // Only debit entries on expense ledgers are summed, and only posted ones, leaving out
        // cancelled vouchers and their reversals.
        var expensesOpex = await StandingVoucherEntries
            .Where(ve => ve.CompanyId == companyId &&
                         ve.Status == VoucherStatus.Posted &&
                         ve.EntryType == BalanceType.Debit &&
                         ve.VoucherDate >= fromDate && ve.VoucherDate <= toDate)
            .Join(_dbContext.Ledgers,
                  ve => ve.LedgerId,
                  l => l.Id,
                  (ve, l) => new { ve.Amount, l.LedgerType })
            .Where(x => x.LedgerType == LedgerType.Expense)
            .SumAsync(x => (decimal?)x.Amount, cancellationToken) ?? 0;

        // Gross profit is sales less the consumed layer cost. For example, sales 1000 and layer
        // cost 600 give 400; opex 150 then gives net 250. Either figure can go negative.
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
