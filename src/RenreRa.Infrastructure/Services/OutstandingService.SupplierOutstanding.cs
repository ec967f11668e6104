using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Invoice-level open positions for a company / financial year.
///
/// Outstanding is derived — a posted invoice's GrandTotal minus its AmountPaid, minus the sum of its allocations
/// from posted (Status == 1) payments, minus the sum of return-note credits (posted PurchaseReturns citing it).
/// Returns are loaded separately and merged in.
/// </summary>
public sealed partial class OutstandingService : IOutstandingService
{
    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListSupplierOutstandingAsync(
        long companyId, long financialYearId, long? supplierId = null, bool includeSettled = false,
        DateOnly? asOfDate = null, CancellationToken cancellationToken = default)
    {
        // The inner join on Ledgers drops any invoice whose supplier ledger row is missing;
        // ordering is by invoice date, then Id, so invoices on the same date keep a stable order.
        var invoices = await _db.PurchaseInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId
                        && i.Status == VoucherStatus.Posted && (asOfDate == null || i.InvoiceDate <= asOfDate.Value))
            .Where(i => !supplierId.HasValue || i.SupplierLedgerId == supplierId.Value)
            .Join(_db.Ledgers, i => i.SupplierLedgerId, l => l.Id, (i, l) => new { i, l })
            .OrderBy(x => x.i.InvoiceDate).ThenBy(x => x.i.Id)
            .Select(x => new
            {
                x.i.Id,
                x.i.InvoiceNumber,
                x.i.InvoiceDate,
                x.i.DueDate,
                x.i.GrandTotal,
                x.i.AmountPaid,
                x.i.SupplierLedgerId,
                SupplierName = x.l.Name,
            })
            .ToListAsync(cancellationToken);

        // Returning early skips the two aggregate queries when there are no invoice ids to filter
        // by.
        if (invoices.Count == 0) return [];

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // SUM over allocations of confirmed payments, grouped by invoice. A "confirmed" payment is Status == 1.
        var allocatedByInvoice = await _db.PaymentAllocations
            .Where(pa => invoiceIds.Contains(pa.PurchaseInvoiceId)
                         && _db.Payments.Any(p => p.Id == pa.PaymentId && p.Status == ReceiptPaymentStatus.Posted && (asOfDate == null || p.PaymentDate <= asOfDate.Value)))
            .GroupBy(pa => pa.PurchaseInvoiceId)
            .Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.PurchaseInvoiceId, x => x.Allocated, cancellationToken);

        // Sum of PurchaseReturn.GrandTotal per invoice, posted returns only.
        var noteCredits = await _db.PurchaseReturns
            .Where(pr => invoiceIds.Contains(pr.OriginalInvoiceId) && pr.Status == VoucherStatus.Posted && (asOfDate == null || pr.ReturnDate <= asOfDate.Value))
            .GroupBy(pr => pr.OriginalInvoiceId)
            .Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Debited, cancellationToken);

        // Without an as-of date, days overdue are counted against today's UTC date, so the same
        // call can return different results on different days.
        var effectiveAsOf = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var all = new List<PartyInvoiceOutstandingDto>();

        foreach (var i in invoices)
        {
            // Invoices with no confirmed allocation or no posted return are missing from the
            // dictionaries and fall back to 0.
            var cashAllocated = allocatedByInvoice.GetValueOrDefault(i.Id);
            var returnCredit = noteCredits.GetValueOrDefault(i.Id);
            var paid = i.AmountPaid + cashAllocated;
            // Example: GrandTotal 1000, AmountPaid 200, allocations 300, returns 100 leaves 400
            // outstanding.
            var outstanding = i.GrandTotal - paid - returnCredit;

            // Only an exact zero counts as settled, so an overpaid invoice (negative outstanding)
            // is still listed when includeSettled is false.
            if (!includeSettled && outstanding == 0m) continue;

            // DaysOverdue is null when nothing is owed (zero or overpaid); with no due date the
            // invoice date counts. It can be negative before the due date. Example: as-of day 10
            // after a due date gives 10, five days before it gives -5.
            var daysOverdue = outstanding <= 0m ? (int?)null : effectiveAsOf.DayNumber - (i.DueDate ?? i.InvoiceDate).DayNumber;

            all.Add(new PartyInvoiceOutstandingDto
            {
                Id = i.Id,
                InvoiceNumber = i.InvoiceNumber,
                InvoiceDate = i.InvoiceDate,
                DueDate = i.DueDate,
                GrandTotal = i.GrandTotal,
                PartyId = i.SupplierLedgerId,
                PartyName = i.SupplierName,
                Outstanding = outstanding,
                DaysOverdue = daysOverdue,
                SettledAmount = paid,
                NoteAmount = returnCredit,
            });
        }

        return all;
    }
}
