/*
 * Works out what is still owed on sales and purchase invoices by subtracting recorded settlements
 * from each invoice's grand total, and lists finalized invoices with their balances for a company
 * and financial year. The single-invoice lookups load the invoice, then run separate summing
 * queries over payment allocations and settled returns. The list methods first fetch the matching
 * invoices in invoice-date order, then run one grouped sum per settlement source, keyed by invoice
 * id. They fold those totals in memory, so the number of queries stays the same however many rows
 * come back. Every method reads through the shared _db context and writes nothing.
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
    // ── Customer (bank: payment-side receipt/knock-off outstanding) ──

    public async Task<CustomerInvoiceOutstandingDto?> GetSalesInvoiceOutstandingAsync(
        long salesInvoiceId, CancellationToken cancellationToken)
    {
        // An unknown id yields null instead of a zero balance, so callers can tell a missing
        // invoice from a fully settled one.
        var invoice = await _db.SalesInvoices
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, cancellationToken);
        if (invoice is null) return null;

        // Successful-payment knock-off.
        decimal paymentKnockedOff = await _db.PaymentAllocations
            .Where(pa => pa.SalesInvoiceId == salesInvoiceId
                         && _db.Payments.Any(p =>
                             p.Id == pa.PaymentId && p.Status == (short)PaymentStatus.Succeeded))
            .SumAsync(pa => (decimal?)pa.AllocatedAmount, cancellationToken) ?? 0m;

        // Sales-return refund-settled credit, applied against this invoice from the return side.
        decimal returnRefund = await _db.SalesReturns
            .Where(r => r.OriginalInvoiceId == salesInvoiceId
                        && r.Status == (int)SalesReturnStatus.RefundSettled)
            .SumAsync(r => (decimal?)r.GrandTotal, cancellationToken) ?? 0m;

        // Nothing clamps the result, so it goes negative when settlements exceed the total.
        // Example: GrandTotal 1000, AmountPaid 200, succeeded allocations 300 and refund-settled
        // returns 100 give 400.
        decimal outstanding = invoice.GrandTotal - invoice.AmountPaid - paymentKnockedOff - returnRefund;

        // The numeric Status is cast to DocStatus and its enum name lowercased, so Finalized is
        // reported as "finalized".
        return new CustomerInvoiceOutstandingDto(
            invoice.Id,
            outstanding,
            invoice.CustomerLedgerId,
            ((DocStatus)invoice.Status).ToString().ToLowerInvariant());
    }

    // ── Supplier (bank: receiving-side releasing/knock-off outstanding) ──

    public async Task<PurchaseInvoiceOutstandingDto?> GetPurchaseInvoiceOutstandingAsync(
        long purchaseInvoiceId, CancellationToken cancellationToken)
    {
        // As on the sales side, a missing purchase invoice returns null rather than a zero
        // balance.
        var invoice = await _db.PurchaseInvoices
            .FirstOrDefaultAsync(i => i.Id == purchaseInvoiceId, cancellationToken);
        if (invoice is null) return null;

        // Successful-payment knock-off (mirrors the sales side, scoped to purchase allocations).
        decimal paymentKnockedOff = await _db.PaymentAllocations
            .Where(pa => pa.PurchaseInvoiceId == purchaseInvoiceId
                         && _db.Payments.Any(p =>
                             p.Id == pa.PaymentId && p.Status == (short)PaymentStatus.Succeeded))
            .SumAsync(pa => (decimal?)pa.AllocatedAmount, cancellationToken) ?? 0m;

        // Purchase-return supplier-settled credit, applied against this invoice from the return side.
        decimal returnSupplierSettled = await _db.PurchaseReturns
            .Where(r => r.OriginalInvoiceId == purchaseInvoiceId
                        && r.Status == (int)PurchaseReturnStatus.SupplierSettled)
            .SumAsync(r => (decimal?)r.GrandTotal, cancellationToken) ?? 0m;

        // The formula matches the sales side, using supplier-settled returns in place of refunds;
        // it is likewise not floored at zero.
        decimal outstanding = invoice.GrandTotal - invoice.AmountPaid - paymentKnockedOff - returnSupplierSettled;

        // Status is formatted with its own ToString, without the DocStatus cast that the sales
        // lookup applies.
        return new PurchaseInvoiceOutstandingDto(
            invoice.Id,
            outstanding,
            invoice.SupplierLedgerId,
            invoice.Status.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Finds finalized company/FY sales invoices that have no FinancialAdjustmentOutstanding row
    /// and no FinancialAdjustment with doc type "salesinvoice" or "journalout" pointing at them.
    /// </summary>
    public async Task<IReadOnlyList<OutstandingReconciliationRowDto>> GetOpenSalesInvoicesAsync(
        long companyId, long financialYearId, long? customerId, CancellationToken cancellationToken)
    {
        // The last filter keeps an invoice only if GrandTotal minus AmountPaid exceeds its
        // allocation sum, whatever the payment status. The ?? 0m lets an invoice with no
        // allocations through whenever GrandTotal is above AmountPaid.
        var query = _db.SalesInvoices
            .Where(i => i.CompanyId == companyId
                        && i.FinancialYearId == financialYearId
                        && i.Status == (short)DocStatus.Finalized)
            .Where(i => !_db.FinancialAdjustmentOutstanding.Any(fo =>
                fo.DocumentType == (byte)FaDocumentType.SalesInvoice && fo.DocumentId == i.Id))
            .Where(i => !_db.FinancialAdjustments.Any(fa =>
                (fa.DocType == "salesinvoice" || fa.DocType == "journalout") &&
                fa.DocRefId == i.Id))
            .Where(i => i.GrandTotal - i.AmountPaid >
                        (_db.PaymentAllocations
                            .Where(pa => pa.SalesInvoiceId == i.Id)
                            .Sum(pa => (decimal?)pa.AllocatedAmount) ?? 0m));

        // A null customerId leaves the list across all customers; the filter is added only when an
        // id is supplied.
        if (customerId is not null)
            query = query.Where(i => i.CustomerId == customerId.Value);

        // Rows load oldest invoice date first, and that order carries into the returned list.
        var invoices = await query
            .OrderBy(i => i.InvoiceDate)
            .ToListAsync(cancellationToken);

        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // The allocation sums are recomputed per loaded invoice in one grouped query. Invoices
        // without allocations get no dictionary key and fall back to 0 below.
        var receiptTotals = await _db.PaymentAllocations
            .Where(pa => pa.SalesInvoiceId != null &&
                         invoiceIds.Contains(pa.SalesInvoiceId!.Value))
            .GroupBy(pa => pa.SalesInvoiceId!.Value)
            .Select(g => new { InvoiceId = g.Key, Total = g.Sum(pa => pa.AllocatedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Total, cancellationToken);

        return invoices.Select(i =>
        {
            var paid = receiptTotals.GetValueOrDefault(i.Id, 0m);
            // This subtracts allocations only, not AmountPaid. Example: GrandTotal 500 with
            // allocations of 150 reports paid 150 and outstanding 350.
            var outstanding = i.GrandTotal - paid;
            return new OutstandingReconciliationRowDto(
                i.Id, "salesinvoice", i.SalesInvoiceNo, i.InvoiceDate, i.DueDateOverride,
                i.GrandTotal, paid, outstanding, i.CustomerLedgerId);
        }).ToList();
    }

    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> GetOpenSalesInvoicesForCustomerAsync(
        long companyId, long financialYearId, long? customerId, DateOnly? asOfDate, bool includeSettled,
        CancellationToken cancellationToken)
    {
        // Open (Finalized) sales invoices only — cancelled/draft filtered out. Mirrors the
        // pre-existing GetOpenSalesInvoicesAsync status filter, company/FY-scoped per the
        // company/FY contract rule. Returns the core tuple; the final DTO needing LedgerId
        // is built after the module-level two-query fold below.
        var invoices = await _db.SalesInvoices
            .Where(i => i.CompanyId == companyId
                        && i.FinancialYearId == financialYearId
                        && i.CustomerId == customerId
                        && i.Status == (short)DocStatus.Finalized)
            .OrderBy(i => i.InvoiceDate)
            .Select(i => new
            {
                i.Id,
                i.SalesInvoiceNo,
                i.InvoiceDate,
                i.DueDateOverride,
                i.GrandTotal,
                i.CustomerLedgerId,
            })
            .ToListAsync(cancellationToken);

        // Returning early skips both grouped sum queries when no invoice matched.
        if (invoices.Count == 0)
            return [];

        // These ids scope the two grouped queries below, so each query touches only the loaded
        // invoices.
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Module-level two-query fold: one grouped SUM over PaymentAllocations keyed by
        // SalesInvoiceId, one grouped SUM over FinancialAdjustmentOutstanding keyed by
        // DocumentId (sales_invoice doc-type).
        var receiptBySaleId = await _db.PaymentAllocations
            .Where(pa => pa.SalesInvoiceId != null &&
                         invoiceIds.Contains(pa.SalesInvoiceId.Value))
            .GroupBy(pa => pa.SalesInvoiceId!.Value)
            .Select(g => new { InvoiceId = g.Key, Total = g.Sum(pa => pa.AllocatedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Total, cancellationToken);

        // Adjustment settlements are summed per DocumentId for the sales-invoice document type;
        // the invoice ids are matched after casting DocumentId to int.
        var adjBySaleId = await _db.FinancialAdjustmentOutstanding
            .Where(fo => fo.DocumentType == (sbyte)FaDocumentType.SalesInvoice &&
                         invoiceIds.Contains((int)fo.DocumentId))
            .GroupBy(fo => fo.DocumentId)
            .Select(g => new { DocumentId = g.Key, Total = g.Sum(fo => fo.SettledAmount) })
            .ToDictionaryAsync(x => x.DocumentId, x => x.Total, cancellationToken);

        // With no asOfDate, ageing is measured against today's UTC date.
        var refDate = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);

        return invoices.Select(i =>
        {
            var receiptSettled = receiptBySaleId.GetValueOrDefault(i.Id, 0m);
            var adjSettled = adjBySaleId.GetValueOrDefault(i.Id, 0m);
            // Receipts and adjustments both reduce the balance. Example: total 1000, receipts 400
            // and adjustments 100 leave 500.
            var outstanding = i.GrandTotal - (receiptSettled + adjSettled);
            // The final argument is the day gap from the due date to refDate. A due date on the
            // 10th with refDate on the 25th gives 15. It is negative before the due date and 0
            // when there is no due-date override.
            return new PartyInvoiceOutstandingDto(
                i.Id,
                i.SalesInvoiceNo,
                i.InvoiceDate,
                i.DueDateOverride,
                i.GrandTotal,
                receiptSettled,
                adjSettled,
                outstanding,
                i.CustomerLedgerId,
                i.DueDateOverride.HasValue
                    ? refDate.DayNumber - i.DueDateOverride.Value.DayNumber
                    : 0);
        }).ToList();
    }

    /// <summary>
    /// This is the supplier counterpart. Its allocation sum counts only allocations whose payment
    /// has Succeeded status, and it has no adjustment component.
    /// </summary>
    public async Task<IReadOnlyList<PartyInvoiceOutstandingDto>> GetOpenPurchaseInvoicesForSupplierAsync(
        long companyId, long financialYearId, long supplierId, DateOnly? asOfDate, bool includeSettled,
        CancellationToken cancellationToken)
    {
        // Open (Finalized) purchase invoices only — cancelled/draft filtered out.
        // Mirrors GetOpenSalesInvoicesForCustomerAsync as the supplier counterpart for the
        // Releasing / Supplier-debit knock-off screen. PaymentAllocation fold keys on
        // PurchaseInvoiceId (not SalesInvoiceId) for the purchase side; no FA-outstanding
        // fold for purchase invoices.
        var invoices = await _db.PurchaseInvoices
            .Where(i => i.CompanyId == companyId
                        && i.FinancialYearId == financialYearId
                        && i.SupplierId == supplierId
                        && i.Status == (short)DocStatus.Finalized)
            .OrderBy(i => i.InvoiceDate)
            .Select(i => new
            {
                i.Id,
                i.PurchaseInvoiceNo,
                i.PurchaseInvoicePrefix,
                i.PurchaseInvoicePostfix,
                i.InvoiceDate,
                i.DueDateOverride,
                i.GrandTotal,
                i.SupplierLedgerId,
            })
            .ToListAsync(cancellationToken);

        // An empty result returns before the allocation query is built.
        if (invoices.Count == 0)
            return [];

        // These ids limit the grouped allocation sum to the loaded invoices. That sum keeps only
        // allocations backed by a succeeded payment, keyed by PurchaseInvoiceId.
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // PaymentAllocation fold keyed by PurchaseInvoiceId — net of REJECTED payments.
        // Mirrors sales-side fold which excludes payments that are anything other than
        // Succeeded (Pending / VoucherRev / Failed / Cancelled / Rejected).
        var settledByInvoiceId = await _db.PaymentAllocations
            .Where(pa => pa.PurchaseInvoiceId != null &&
                         invoiceIds.Contains(pa.PurchaseInvoiceId.Value) &&
                         _db.Payments.Any(p =>
                             p.Id == pa.PaymentId && p.Status == (short)PaymentStatus.Succeeded))
            .GroupBy(pa => pa.PurchaseInvoiceId!.Value)
            .Select(g => new { InvoiceId = g.Key, Total = g.Sum(pa => pa.AllocatedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Total, cancellationToken);

        // The reference date follows the same default as the customer list: asOfDate, else the
        // current UTC date.
        var refDate = asOfDate ?? DateOnly.FromDateTime(DateTime.UtcNow);

        return invoices.Select(i =>
        {
            var settled = settledByInvoiceId.GetValueOrDefault(i.Id, 0m);
            // Example: GrandTotal 800 with 300 of succeeded allocations leaves 500; AmountPaid is
            // not subtracted here.
            var outstanding = i.GrandTotal - settled;
            // The bill number combines prefix, number and postfix through BillNoFormatter, and the
            // adjustment slot is passed as 0m.
            return new PartyInvoiceOutstandingDto(
                i.Id,
                BillNoFormatter.Format(i.PurchaseInvoicePrefix, i.PurchaseInvoiceNo, i.PurchaseInvoicePostfix),
                i.InvoiceDate,
                i.DueDateOverride,
                i.GrandTotal,
                settled,
                0m,
                outstanding,
                i.SupplierLedgerId,
                i.DueDateOverride.HasValue
                    ? refDate.DayNumber - i.DueDateOverride.Value.DayNumber
                    : 0);
        }).ToList();
    }
}
