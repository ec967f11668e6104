/*
 * Builds the sales register for one company and financial year. Invoices are filtered, joined to
 * their customer ledger and loaded first. Their ids then drive two grouped queries: one sums
 * posted receipt allocations per invoice, the other sums posted sales returns per invoice. The
 * loaded rows are merged with both sums into one DTO per invoice, kept in the order of the first
 * query.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    public async Task<IReadOnlyList<SalesRegisterRowDto>> GetSalesRegisterAsync(
        long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, VoucherStatus? status, CancellationToken cancellationToken)
    {
        var q = _db.SalesInvoices.Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);
        // A null argument leaves that filter off. Both date bounds are inclusive.
        if (fromDate.HasValue) q = q.Where(i => i.InvoiceDate >= fromDate.Value);
        if (toDate.HasValue) q = q.Where(i => i.InvoiceDate <= toDate.Value);
        if (status.HasValue) q = q.Where(i => i.Status == status.Value);

        // The inner join drops any invoice whose CustomerLedgerId matches no ledger. Sorting by Id
        // after date keeps same-day invoices in a fixed order.
        var invoices = await q
            .Join(_db.Ledgers, i => i.CustomerLedgerId, l => l.Id, (i, l) => new { i, CustomerName = l.Name })
            .OrderBy(x => x.i.InvoiceDate).ThenBy(x => x.i.Id)
            .Select(x => new
            {
                x.i.Id, x.i.InvoiceNumber, x.i.InvoiceDate, x.i.Status,
                x.i.TaxableTotal, x.i.CgstTotal, x.i.SgstTotal, x.i.IgstTotal, x.i.GrandTotal, x.i.AmountReceived,
                x.CustomerName, x.i.CustomerGstin
            })
            .ToListAsync(cancellationToken);

        // With no invoices, this returns an empty list without running the two aggregate queries.
        if (invoices.Count == 0) return [];
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Only allocations whose receipt is posted are summed. Allocations on receipts
        // with any other status are left out of the total.
        var allocated = await _db.ReceiptAllocations
            .Where(ra => invoiceIds.Contains(ra.SalesInvoiceId)
                         && _db.Receipts.Any(r => r.Id == ra.ReceiptId && r.Status == ReceiptPaymentStatus.Posted))
            .GroupBy(ra => ra.SalesInvoiceId)
            .Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.SalesInvoiceId, x => x.Allocated, cancellationToken);

        // Returns count against their original invoice only when posted, as the receipt filter
        // requires.
        var credited = await _db.SalesReturns
            .Where(sr => invoiceIds.Contains(sr.OriginalInvoiceId) && sr.Status == VoucherStatus.Posted)
            .GroupBy(sr => sr.OriginalInvoiceId)
            .Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Credited, cancellationToken);

        return invoices.Select(r =>
        {
            // An invoice absent from either dictionary gets zero for that sum.
            var alloc = allocated.GetValueOrDefault(r.Id);
            var cr = credited.GetValueOrDefault(r.Id);
            // The last argument is the balance. For example, GrandTotal 1000, AmountReceived 200,
            // allocated 300 and credited 100 give 1000 - 200 - 300 - 100 = 400.
            return new SalesRegisterRowDto(
                r.Id, r.InvoiceNumber, r.InvoiceDate, r.Status,
                r.TaxableTotal, r.CgstTotal, r.SgstTotal, r.IgstTotal, r.GrandTotal,
                r.CustomerName, r.CustomerGstin,
                alloc, cr, r.AmountReceived, r.GrandTotal - r.AmountReceived - alloc - cr);
        }).ToList();
    }
}
