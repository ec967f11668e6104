/*
 * Builds a purchase register of invoices for one company and financial year, optionally narrowed
 * by an inclusive date range and a voucher status. One query joins each invoice to its supplier
 * ledger for the supplier name. Two more grouped queries total the allocations from posted
 * payments and the posted purchase returns per invoice. The totals are merged into the rows in
 * memory.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    public async Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        VoucherStatus? status,
        CancellationToken cancellationToken = default)
    {
        var invoiceQuery = _db.PurchaseInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);

        // Both date bounds are inclusive; a null bound leaves that side open.
        if (fromDate.HasValue)
        {
            invoiceQuery = invoiceQuery.Where(i => i.InvoiceDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            invoiceQuery = invoiceQuery.Where(i => i.InvoiceDate <= toDate.Value);
        }

        if (status.HasValue)
        {
            invoiceQuery = invoiceQuery.Where(i => i.Status == status.Value);
        }

        // The inner join drops any invoice whose supplier ledger id matches no ledger row.
        // Ordering by Id after date keeps invoices sharing a date in a stable order.
        var invoices = await invoiceQuery
            .Join(_db.Ledgers,
                i => i.SupplierLedgerId,
                l => l.Id,
                (i, l) => new { i, SupplierName = l.Name })
            .OrderBy(x => x.i.InvoiceDate)
            .ThenBy(x => x.i.Id)
            .Select(x => new
            {
                x.i.Id,
                x.i.InvoiceNumber,
                x.i.SupplierInvoiceNumber,
                x.i.InvoiceDate,
                x.i.Status,
                x.i.TaxableTotal,
                x.i.CgstTotal,
                x.i.SgstTotal,
                x.i.IgstTotal,
                x.i.GrandTotal,
                x.i.AmountPaid,
                x.SupplierName,
                x.i.SupplierGstin
            })
            .ToListAsync(cancellationToken);

        // With no invoices, the two aggregate queries are skipped and an empty list is returned.
        if (invoices.Count == 0)
        {
            return [];
        }
        // These ids feed the Contains filters, so both aggregates cover exactly the invoices
        // already selected.
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Sum active payment allocations against each invoice.
        var paymentAllocated = await _db.PaymentAllocations
            .Where(pa => invoiceIds.Contains(pa.PurchaseInvoiceId) &&
                         _db.Payments.Any(p => p.Id == pa.PaymentId && p.Status == ReceiptPaymentStatus.Posted))
            .GroupBy(pa => pa.PurchaseInvoiceId)
            .Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.PurchaseInvoiceId, x => x.Allocated, cancellationToken);

        // Sum debit notes issued against each invoice.
        var debited = await _db.PurchaseReturns
            .Where(pr => invoiceIds.Contains(pr.OriginalInvoiceId) && pr.Status == VoucherStatus.Posted)
            .GroupBy(pr => pr.OriginalInvoiceId)
            .Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Debited, cancellationToken);

        // GetValueOrDefault gives 0 for an invoice with no posted allocation or return. For
        // example, an invoice never returned reports a debited total of 0. The stored AmountPaid
        // is passed through alongside the computed allocation sum.
        return invoices.Select(i => new PurchaseRegisterRowDto(
            i.Id,
            i.InvoiceNumber,
            i.SupplierInvoiceNumber,
            i.InvoiceDate,
            i.Status,
            i.TaxableTotal,
            i.CgstTotal,
            i.SgstTotal,
            i.IgstTotal,
            i.GrandTotal,
            i.AmountPaid,
            paymentAllocated.GetValueOrDefault(i.Id),
            debited.GetValueOrDefault(i.Id),
            i.SupplierName,
            i.SupplierGstin)).ToList();
    }
}
