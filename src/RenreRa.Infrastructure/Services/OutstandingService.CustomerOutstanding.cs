/*
 * Lists receivables per invoice for one company and financial year. It loads posted sales invoices
 * with their customer ledger name, optionally limited to one customer and to invoices dated on or
 * before the as-of date. Two grouped queries, keyed by invoice id and using the same date cutoff,
 * sum posted receipt allocations and posted sales returns. A loop then derives each invoice's
 * balance and overdue days.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Domain.Enums;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    /// <summary>
    /// Results are ordered by invoice date, then id; fully settled invoices are dropped unless
    /// includeSettled is true.
    /// </summary>
    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListCustomerOutstandingAsync(
        long companyId, long financialYearId, long? customerId = null, bool includeSettled = false,
        DateOnly? asOfDate = null, CancellationToken cancellationToken = default)
    {
        var invoiceQuery = _db.SalesInvoices
            .Where(i => i.CompanyId == companyId
                && i.FinancialYearId == financialYearId
                && i.Status == VoucherStatus.Posted
                && (asOfDate == null || i.InvoiceDate <= asOfDate.Value));

        if (customerId.HasValue)
            invoiceQuery = invoiceQuery.Where(i => i.CustomerLedgerId == customerId.Value);

        // The inner join drops any invoice whose customer ledger id matches no ledger row.
        var invoices = await invoiceQuery
            .Join(_db.Ledgers, i => i.CustomerLedgerId, l => l.Id,
                (i, l) => new { i, l })
            .OrderBy(x => x.i.InvoiceDate)
            .ThenBy(x => x.i.Id)
            .Select(x => new
            {
                x.i.Id,
                x.i.InvoiceNumber,
                x.i.InvoiceDate,
                x.i.DueDate,
                x.i.GrandTotal,
                x.i.AmountReceived,
                CustomerLedgerId = x.i.CustomerLedgerId,
                CustomerName = x.l.Name
            })
            .ToListAsync(cancellationToken);

        // Returning here skips the two aggregate queries when there are no invoice ids.
        if (invoices.Count == 0)
            return Array.Empty<PartyInvoiceOutstandingDto>();

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // An allocation counts only if its receipt is posted and dated on or before asOfDate, or
        // any posted receipt when asOfDate is null. Invoices with no such allocation are absent
        // from the dictionary and read as zero below.
        var allocatedByInvoice = await _db.ReceiptAllocations
            .Where(ra => invoiceIds.Contains(ra.SalesInvoiceId)
                && _db.Receipts.Any(r => r.Id == ra.ReceiptId && r.Status == ReceiptPaymentStatus.Posted && (asOfDate == null || r.ReceiptDate <= asOfDate.Value)))
            .GroupBy(ra => ra.SalesInvoiceId)
            .Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.SalesInvoiceId, x => x.Allocated, cancellationToken);

        // Each posted return against an invoice adds its GrandTotal as a credit.
        var creditedByInvoice = await _db.SalesReturns
            .Where(sr => invoiceIds.Contains(sr.OriginalInvoiceId) && sr.Status == VoucherStatus.Posted && (asOfDate == null || sr.ReturnDate <= asOfDate.Value))
            .GroupBy(sr => sr.OriginalInvoiceId)
            .Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Credited, cancellationToken);

        // Without an as-of date, overdue days are measured from today's UTC date.
        var asOf = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var result = new List<PartyInvoiceOutstandingDto>();

        foreach (var inv in invoices)
        {
            var noteAmount = creditedByInvoice.GetValueOrDefault(inv.Id);
            // Example: GrandTotal 1000, AmountReceived 200, allocations 300 and returns 100 give
            // settled 500 and outstanding 400.
            var settledAmount = inv.AmountReceived + allocatedByInvoice.GetValueOrDefault(inv.Id);
            var outstanding = inv.GrandTotal - settledAmount - noteAmount;
            // Only an exact zero counts as settled, so an overpaid invoice with a negative balance
            // is still listed.
            if (!includeSettled && outstanding == 0)
                continue;
            // Negative when the due date is after the as-of date; null when nothing is outstanding.
            // With no due date the invoice date counts. Example: due day 100, as-of day 110 gives 10.
            var daysOverdue = outstanding > 0 ? asOf.DayNumber - (inv.DueDate ?? inv.InvoiceDate).DayNumber : (int?)null;
            result.Add(new PartyInvoiceOutstandingDto
            {
                Id = inv.Id,
                InvoiceNumber = inv.InvoiceNumber,
                InvoiceDate = inv.InvoiceDate,
                DueDate = inv.DueDate,
                GrandTotal = inv.GrandTotal,
                PartyId = inv.CustomerLedgerId,
                PartyName = inv.CustomerName,
                Outstanding = outstanding,
                DaysOverdue = daysOverdue,
                SettledAmount = settledAmount,
                NoteAmount = noteAmount
            });
        }

        return result;
    }
}
