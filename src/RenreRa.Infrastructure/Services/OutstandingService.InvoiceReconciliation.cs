/*
 * Works out how much is still owed on invoices. GetInvoiceOutstandingAsync nets one sales
 * invoice's grand total against its received amount, allocations from posted receipts and active
 * sales returns. ReconcileAsync takes each party invoice reported by the ledger service, subtracts
 * posted allocations dated on or before the as-of date, and sets that figure beside the invoice's
 * ledger statement closing balance. Both methods read through the shared _db context, and
 * ReconcileAsync also relies on the injected _ledgerService.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Outstanding reconciliation helpers.
/// </summary>
public sealed partial class OutstandingService : IOutstandingService
{
    /// <inheritdoc/>
    public async Task<InvoiceOutstandingDto?> GetInvoiceOutstandingAsync(long salesInvoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _db.SalesInvoices
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, cancellationToken);
        if (invoice is null)
        {
            return null;
        }

        var allocatedToInvoice = await _db.ReceiptAllocations
            .Where(ra => ra.SalesInvoiceId == salesInvoiceId
                         && _db.Receipts.Any(r => r.Id == ra.ReceiptId && (int)r.Status == (int)ReceiptStatus.Posted))
            .SumAsync(ra => (decimal?)ra.AllocatedAmount, cancellationToken);

        var returnsAgainstInvoice = await _db.SalesReturns
            .Where(sr => sr.OriginalInvoiceId == salesInvoiceId && (int)sr.Status == (int)SalesReturnStatus.Active)
            .SumAsync(sr => (decimal?)sr.GrandTotal, cancellationToken);

        // Nothing clamps the result, so an over-settled invoice goes negative. For example, 1000
        // total minus 200 received, 300 allocated and 100 returned leaves 400.
        decimal outstanding = invoice.GrandTotal - invoice.AmountReceived - (allocatedToInvoice ?? 0m) - (returnsAgainstInvoice ?? 0m);

        return new InvoiceOutstandingDto(invoice.Id, outstanding, invoice.CustomerLedgerId, invoice.Status.ToString().ToLowerInvariant());
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<OutstandingReconciliationRowDto>> ReconcileAsync(
        long companyId, long financialYearId, LedgerType partyType, System.DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<PartyInvoiceOutstandingDto> invoiceOutstanding =
            await _ledgerService.GetPartyInvoiceOutstandingsAsync(partyType, asOfDate, cancellationToken);

        // Keyed by invoice id, so a later row with the same id overwrites an earlier one.
        var headerRows = new Dictionary<long, (string Number, decimal Invoiced)>();
        foreach (PartyInvoiceOutstandingDto row in invoiceOutstanding)
        {
            headerRows[row.InvoiceId] = (row.InvoiceNumber, row.InvoicedAmount);
        }

        bool isCustomer = partyType == LedgerType.Customer;
        // Customers use receipt allocations against sales invoices, and every other party type
        // uses payment allocations against purchase invoices. Both keep only posted documents
        // dated on or before asOfDate. Rows are projected to an anonymous type in the query and
        // turned into tuples in memory, since tuple literals are not allowed in expression trees.
        List<(long InvoiceId, long AllocatedTo, decimal Amount)> postedAllocations = isCustomer
            ? (await _db.ReceiptAllocations
                .Where(ra => ra.SalesInvoiceId != null
                             && _db.Receipts.Any(r => r.Id == ra.ReceiptId && (int)r.Status == (int)ReceiptStatus.Posted)
                             && _db.Receipts.Any(r => r.Id == ra.ReceiptId && r.DocumentDate <= asOfDate))
                .Select(ra => new { InvoiceId = ra.SalesInvoiceId!.Value, AllocatedTo = ra.ReceiptId, Amount = ra.AllocatedAmount })
                .ToListAsync(cancellationToken))
                .Select(x => (x.InvoiceId, x.AllocatedTo, x.Amount))
                .ToList()
            : (await _db.PaymentAllocations
                .Where(pa => pa.PurchaseInvoiceId != null
                             && _db.Payments.Any(p => p.Id == pa.PaymentId && (int)p.Status == (int)ReceiptStatus.Posted)
                             && _db.Payments.Any(p => p.Id == pa.PaymentId && p.DocumentDate <= asOfDate))
                .Select(pa => new { InvoiceId = pa.PurchaseInvoiceId!.Value, AllocatedTo = pa.PaymentId, Amount = pa.AllocatedAmount })
                .ToListAsync(cancellationToken))
                .Select(x => (x.InvoiceId, x.AllocatedTo, x.Amount))
                .ToList();

        var allocatedByInvoice = new Dictionary<long, decimal>();
        foreach ((long InvoiceId, long AllocatedTo, decimal Amount) in postedAllocations)
        {
            // Sums all allocations per invoice, across every receipt or payment.
            allocatedByInvoice[InvoiceId] = allocatedByInvoice.TryGetValue(InvoiceId, out decimal runningTotal) ? runningTotal + Amount : Amount;
        }

        var rows = new List<OutstandingReconciliationRowDto>();
        foreach (KeyValuePair<long, (string Number, decimal Invoiced)> kv in headerRows)
        {
            long invoiceId = kv.Key;
            (string number, decimal invoiced) = kv.Value;
            // An invoice with no allocations leaves settled at 0, so its allocation outstanding
            // equals the invoiced amount.
            allocatedByInvoice.TryGetValue(invoiceId, out decimal settled);
            decimal allocationOutstanding = invoiced - settled;

            // One ledger report is requested per invoice, inside the loop.
            LedgerReportDto report = await _ledgerService.GetInvoiceDocumentLedgerReportAsync(
                companyId, financialYearId, invoiceId, DocumentLedgerReportKind.Statement, asOfDate, cancellationToken);
            decimal ledgerOutstanding = report.ClosingBalance;

            // A positive difference means the ledger shows more owed than the allocations do. For
            // example, invoiced 500 with 200 settled gives 300, and a ledger balance of 350 gives
            // 50.
            decimal difference = ledgerOutstanding - allocationOutstanding;
            rows.Add(new OutstandingReconciliationRowDto(invoiceId, number, invoiced, allocationOutstanding, ledgerOutstanding, difference));
        }

        return rows;
    }
}
