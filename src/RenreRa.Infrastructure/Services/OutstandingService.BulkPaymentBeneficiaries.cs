/*
 * Builds one bulk-payment row per supplier from chosen purchase invoices of a company. Invoices
 * are joined to their supplier ledger for bank details, then grouped queries sum posted payment
 * allocations and posted purchase returns per invoice. Outstanding amounts are totalled per
 * supplier, and each row is flagged when account number or IFSC is blank.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    public async Task<IReadOnlyList<BulkPaymentBeneficiaryDto>> GetBulkPaymentBeneficiariesAsync(
        long companyId, IReadOnlyList<long> purchaseInvoiceIds, CancellationToken cancellationToken)
    {
        if (purchaseInvoiceIds.Count == 0) return Array.Empty<BulkPaymentBeneficiaryDto>();

        // Inner join: invoices of other companies or without a matching ledger drop out.
        var invoices = await _db.PurchaseInvoices
            .Where(i => i.CompanyId == companyId && purchaseInvoiceIds.Contains(i.Id))
            .Join(_db.Ledgers, i => i.SupplierLedgerId, l => l.Id, (i, l) => new
            {
                i.Id, i.GrandTotal, i.AmountPaid, SupplierId = l.Id, SupplierName = l.Name,
                l.BankAccountNo, l.BankIfsc, l.BankName
            })
            .ToListAsync(cancellationToken);
        if (invoices.Count == 0) return Array.Empty<BulkPaymentBeneficiaryDto>();

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Only allocations whose payment is Posted count; an invoice with none is absent here and
        // reads as zero below.
        var allocated = await _db.PaymentAllocations
            .Where(pa => invoiceIds.Contains(pa.PurchaseInvoiceId)
                         && _db.Payments.Any(p => p.Id == pa.PaymentId && p.Status == ReceiptPaymentStatus.Posted))
            .GroupBy(pa => pa.PurchaseInvoiceId)
            .Select(g => new { PurchaseInvoiceId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.PurchaseInvoiceId, x => x.Allocated, cancellationToken);

        var returned = await _db.PurchaseReturns
            .Where(pr => invoiceIds.Contains(pr.OriginalInvoiceId) && pr.Status == VoucherStatus.Posted)
            .GroupBy(pr => pr.OriginalInvoiceId)
            .Select(g => new { OriginalInvoiceId = g.Key, Debited = g.Sum(x => x.GrandTotal) })
            .ToDictionaryAsync(x => x.OriginalInvoiceId, x => x.Debited, cancellationToken);

        var bySupplier = new Dictionary<long, (string Name, string? Acc, string? Ifsc, string? BankName, decimal Pending)>();
        foreach (var inv in invoices)
        {
            // For example, GrandTotal 1000, AmountPaid 200, allocations 300 and returns 100 leave
            // 400 pending.
            var pending = inv.GrandTotal - inv.AmountPaid
                          - allocated.GetValueOrDefault(inv.Id)
                          - returned.GetValueOrDefault(inv.Id);
            // Settled or overpaid invoices add nothing, so a supplier with only such invoices gets
            // no row.
            if (pending <= 0m) continue;
            var prev = bySupplier.TryGetValue(inv.SupplierId, out var v) ? v.Pending : 0m;
            // Name and bank fields come from the same ledger each time, so only Pending
            // accumulates.
            bySupplier[inv.SupplierId] = (inv.SupplierName, inv.BankAccountNo, inv.BankIfsc, inv.BankName, prev + pending);
        }

        // The last argument is true when account number or IFSC is null, empty or whitespace.
        return bySupplier.Select(kv => new BulkPaymentBeneficiaryDto(
            kv.Key, kv.Value.Name, kv.Value.Acc, kv.Value.Ifsc, kv.Value.BankName, kv.Value.Pending,
            string.IsNullOrWhiteSpace(kv.Value.Acc) || string.IsNullOrWhiteSpace(kv.Value.Ifsc))).ToList();
    }
}
