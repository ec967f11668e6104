using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    /// <summary>
    /// Applies the company's credit policy to confirming a new invoice, which
    /// raises the customer's summary outstanding by `newInvoiceAmount`. Off raises
    /// nothing; Warn raises nothing against the customer; HardBlock rejects an
    /// invoice that would take the customer over their limit, unless the customer
    /// has no limit set.
    /// </summary>
    public async Task EnsureWithinCreditLimitAsync(
        long companyId,
        long customerLedgerId,
        decimal newInvoiceAmount,
        CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when the company does not exist. The check does not skip quietly in
        // that case.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, cancellationToken);

        var ledger = await _db.Ledgers.FirstOrDefaultAsync(l => l.Id == customerLedgerId, cancellationToken);
        var limit = ledger?.CreditLimit ?? 0m;
        // A missing ledger, or a limit of zero or less, means no limit, so nothing is checked and
        // no queries run.
        if (company.CreditLimitPolicy == CreditLimitPolicy.None || ledger == null || limit <= 0m)
            return;

        // This customer's summary OUTSTANDING — their active invoices, less the
        // receipts and credit notes that have settled them. Allocations count as
        // settlement, so a credit limit can never be blown against a payment that
        // already came in. One number, the round-off included.
        var invoices = await _db.SalesInvoices
            .Where(si =>
                si.CustomerLedgerId == customerLedgerId
                && si.Status == VoucherStatus.Posted)
            .Select(si => new
            {
                si.Id,
                // The FULL stored total, round-off included.
                si.GrandTotal,
                si.AmountReceived,
            })
            .ToListAsync(cancellationToken);

        decimal outstanding = 0m;
        if (invoices.Count > 0)
        {
            // These ids feed an IN list for both settlement queries. With no invoices those
            // queries are skipped and outstanding stays zero.
            var ids = invoices.Select(i => i.Id).ToList();

            // Real settlement is the larger of allocations and AmountReceived — a
            // settlement entered by hand leaves AmountReceived set with no
            // allocation rows, and the invoice remains genuinely settled.
            var allocated = await _db.ReceiptAllocations
                .Where(ra => ids.Contains(ra.SalesInvoiceId)
                    && _db.Receipts.Any(r => r.Id == ra.ReceiptId
                        && r.Status == ReceiptPaymentStatus.Posted))
                .GroupBy(ra => ra.SalesInvoiceId)
                .Select(g => new { SalesInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
                .ToDictionaryAsync(x => x.SalesInvoiceId, x => x.Allocated, cancellationToken);

            // An ACTIVE credit note settles the invoice it names.
            var credited = await _db.SalesReturns
                .Where(sr => ids.Contains(sr.OriginalInvoiceId) && sr.Status == VoucherStatus.Posted)
                .GroupBy(sr => sr.OriginalInvoiceId)
                .Select(g => new { OriginalInvoiceId = g.Key, Credited = g.Sum(x => x.GrandTotal) })
                .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Credited, cancellationToken);

            // Each invoice counts at least zero, so an over-settled invoice cannot offset what
            // another still owes. Example: GrandTotal 1000, allocated 600, AmountReceived 400,
            // credited 100 gives 1000 - 600 - 100 = 300.
            outstanding = invoices
                .Sum(i => Math.Max(0m,
                              i.GrandTotal
                              - Math.Max(allocated.GetValueOrDefault(i.Id), i.AmountReceived)
                              - credited.GetValueOrDefault(i.Id)));
        }

        // The limit is compared against the outstanding balance after this invoice is added.
        // Reaching the limit exactly is allowed, and only going over it is refused.
        var would = outstanding + newInvoiceAmount;
        // Under Warn the figures are worked out but nothing is thrown here.
        if (would > limit && company.CreditLimitPolicy == CreditLimitPolicy.HardBlock)
        {
            // Callers can tell this refusal apart from other errors by the CREDIT_LIMIT_EXCEEDED
            // code.
            throw new AccountingException(
                "CREDIT_LIMIT_EXCEEDED",
                $"This invoice would take the customer's outstanding to ₹{would:N2}, " +
                $"over their credit limit of ₹{limit:N2}.");
        }
    }
}
