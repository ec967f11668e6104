/*
 * Builds per-supplier purchase analytics for one company and financial year from posted purchase
 * invoices, optionally limited to an inclusive date range. Invoice headers are loaded once and
 * grouped in memory by supplier ledger into a bill count, a purchase total and the latest invoice
 * date. Ledger names come from one further query. Then, for each supplier, the outstanding service
 * and one item-level query run to add the balance and the top three products.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    public async Task<IReadOnlyList<SupplierAnalyticsRowDto>> GetSupplierAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        var q = _dbContext.PurchaseInvoices.Where(pi =>
            pi.CompanyId == companyId
            && pi.FinancialYearId == financialYearId
            && pi.Status == VoucherStatus.Posted);

        if (fromDate.HasValue)
            q = q.Where(pi => pi.InvoiceDate >= fromDate.Value);

        if (toDate.HasValue)
            q = q.Where(pi => pi.InvoiceDate <= toDate.Value);

        // Only the three columns needed for grouping are fetched, and grouping runs in memory over
        // them.
        var rows = await q
            .Select(pi => new
            {
                pi.SupplierLedgerId,
                pi.GrandTotal,
                pi.InvoiceDate
            })
            .ToListAsync(cancellationToken);

        var bySupplier = rows
            .GroupBy(r => r.SupplierLedgerId)
            .Select(g => new
            {
                SupplierId = g.Key,
                BillCount = g.Count(),
                TotalPurchase = g.Sum(x => x.GrandTotal),
                LastTransactionDate = g.Max(x => x.InvoiceDate)
            })
            .ToDictionary(x => x.SupplierId);

        // Returning here skips the name lookup and the per-supplier queries when no invoices
        // match.
        if (bySupplier.Count == 0)
            return Array.Empty<SupplierAnalyticsRowDto>();

        var supplierIds = bySupplier.Keys.ToList();

        var names = await _dbContext.Ledgers
            .Where(l => supplierIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var list = new List<SupplierAnalyticsRowDto>();

        // Rows are built highest total purchase first, so the returned list keeps that order.
        foreach (var supplierId in supplierIds.OrderByDescending(id => bySupplier[id].TotalPurchase))
        {
            var b = bySupplier[supplierId];
            var outstandingRows = await _outstanding.ListSupplierOutstandingAsync(
                companyId,
                financialYearId,
                supplierId,
                true,
                null,
                cancellationToken);
            // Balance is the sum of Outstanding across whatever rows the outstanding service
            // returns for this supplier.
            var balance = outstandingRows.Sum(r => r.Outstanding);

            // The filter repeats the header conditions, so products come from the same invoices
            // counted in the totals. The inner join drops lines whose ItemId has no matching item.
            var productRows = await _dbContext.PurchaseInvoiceItems
                .Where(pii =>
                    _dbContext.PurchaseInvoices.Any(pi =>
                        pi.Id == pii.InvoiceId
                        && pi.SupplierLedgerId == supplierId
                        && pi.CompanyId == companyId
                        && pi.FinancialYearId == financialYearId
                        && pi.Status == VoucherStatus.Posted
                        && (fromDate == null || pi.InvoiceDate >= fromDate.Value)
                        && (toDate == null || pi.InvoiceDate <= toDate.Value)))
                .Join(
                    _dbContext.Items,
                    pii => pii.ItemId,
                    i => i.Id,
                    (pii, i) => new { i.Id, i.Name, pii.TaxableValue })
                .ToListAsync(cancellationToken);

            // Grouping by Id as well as Name keeps two items that share a name apart; item values
            // 500, 300, 200 and 100 keep the first three.
            var top = productRows
                .GroupBy(x => new { x.Id, x.Name })
                .Select(g => new TopProductDto(g.Key.Name, g.Sum(x => x.TaxableValue)))
                .OrderByDescending(t => t.Value)
                .Take(3)
                .ToList();

            // A supplier with no ledger row gets an empty name. The average is the total over the
            // bill count, so 10000 over 4 bills gives 2500.
            list.Add(new SupplierAnalyticsRowDto(
                supplierId,
                names.GetValueOrDefault(supplierId) ?? string.Empty,
                b.TotalPurchase,
                b.BillCount,
                b.BillCount > 0 ? b.TotalPurchase / b.BillCount : 0m,
                balance,
                b.LastTransactionDate,
                top));
        }

        return list;
    }
}
