/*
 * For each party with open bills as of a date, compares bill-based outstanding, net of unallocated
 * advances, against the party ledger's closing balance. The party type picks customer bills and
 * receipts, or supplier bills and payments. Bills are totalled per party, advances are summed from
 * posted receipts or payments minus their allocations, and each party's ledger report supplies the
 * balance. Each row carries the variance and a flag when it exceeds one hundredth.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    public async Task<IReadOnlyList<OutstandingReconciliationRowDto>>
        GetOutstandingReconciliationAsync(
            long companyId, long financialYearId,
            LedgerType partyType, DateOnly asOfDate,
            CancellationToken cancellationToken = default)
    {
        // 1. Bills (ledger of truth from RemainingAmount — same source the report uses)
        var invoices = partyType == LedgerType.Customer
            ? await ListCustomerOutstandingAsync(companyId, financialYearId,
                asOfDate: asOfDate, cancellationToken: cancellationToken)
            : await ListSupplierOutstandingAsync(companyId, financialYearId,
                asOfDate: asOfDate, cancellationToken: cancellationToken);

        // Keyed by party ledger id, since the same id later looks up advances and the ledger
        // report.
        var byParty = new Dictionary<long, (string Name, decimal Total)>();
        foreach (var inv in invoices)
        {
            // The name comes from the party's first invoice; totals accumulate, e.g. bills of 100
            // and 50 give 150.
            var cur = byParty.GetValueOrDefault(inv.PartyId, (Name: inv.PartyName, Total: 0m));
            byParty[inv.PartyId] = (cur.Name, cur.Total + inv.Outstanding);
        }

        // 2. Unallocated advances — assets, netted off in the balance sheet, absent from
        //    the invoice view. This is what makes the two outstanding numbers legitimately
        //    differ, so it has to reconcile too: Balance = Invoices − Advances.
        //    Same unallocated = amount − allocations formula as the advance controllers.
        var unallocatedByParty = new Dictionary<long, decimal>();

        if (partyType == LedgerType.Customer)
        {
            var receipts = await _db.Receipts
                .Where(r => r.CompanyId == companyId
                         && r.FinancialYearId == financialYearId && r.Status == ReceiptPaymentStatus.Posted && r.ReceiptDate <= asOfDate)
                .Select(r => new { r.Id, r.CustomerLedgerId, r.Amount })
                .ToListAsync(cancellationToken);
            // Allocations are summed in the database per receipt; a receipt with no allocations
            // has no entry and counts as zero allocated through GetValueOrDefault.
            var allocSums = await _db.ReceiptAllocations
                .GroupBy(ra => ra.ReceiptId)
                .Select(g => new { ReceiptId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
                .ToDictionaryAsync(x => x.ReceiptId, x => x.Allocated, cancellationToken);

            foreach (var r in receipts)
            {
                // Example: a receipt of 500 with 300 allocated adds 200 to that customer's
                // advances.
                decimal unalloc = r.Amount - allocSums.GetValueOrDefault(r.Id);
                unallocatedByParty[r.CustomerLedgerId] =
                    unallocatedByParty.GetValueOrDefault(r.CustomerLedgerId) + unalloc;
            }
        }
        else
        {
            var payments = await _db.Payments
                .Where(r => r.CompanyId == companyId
                         && r.FinancialYearId == financialYearId && r.Status == ReceiptPaymentStatus.Posted && r.PaymentDate <= asOfDate)
                .Select(r => new { r.Id, r.SupplierLedgerId, r.Amount })
                .ToListAsync(cancellationToken);
            var allocSums = await _db.PaymentAllocations
                .GroupBy(pa => pa.PaymentId)
                .Select(g => new { PaymentId = g.Key, Allocated = g.Sum(x => x.AllocatedAmount) })
                .ToDictionaryAsync(x => x.PaymentId, x => x.Allocated, cancellationToken);

            foreach (var p in payments)
            {
                // Same calculation as for receipts, accumulated per supplier ledger.
                decimal unalloc = p.Amount - allocSums.GetValueOrDefault(p.Id);
                unallocatedByParty[p.SupplierLedgerId] =
                    unallocatedByParty.GetValueOrDefault(p.SupplierLedgerId) + unalloc;
            }
        }

        // 3. GL balances, reconciled per ledger head (single source: GetLedgerReportAsync)
        var rows = new List<OutstandingReconciliationRowDto>();
        // Only parties with at least one outstanding bill get a row; a party holding only advances
        // is not listed.
        foreach (var (ledgerId, meta) in byParty)
        {
            decimal unalloc = unallocatedByParty.GetValueOrDefault(ledgerId);
            // Example: bills totalling 150 against 200 of advances give -50, meaning the party is
            // net in advance.
            decimal reportOutstanding = meta.Total - unalloc;

            // Runs one ledger report per party, awaited in turn, cut off at the same as-of date as
            // the bills.
            var ledger = await _accountingReports.GetLedgerReportAsync(
                companyId, financialYearId, ledgerId,
                toDate: asOfDate, cancellationToken: cancellationToken);

            // Turns the closing amount and side into a debit-positive figure, so 80 Cr becomes
            // -80.
            decimal signed = ledger.Closing.Side == "Dr"
                ? ledger.Closing.Amount
                : -ledger.Closing.Amount;
            // Supplier balances sit on the credit side, so the sign flips: 80 Cr yields 80
            // outstanding.
            decimal glOutstanding = partyType == LedgerType.Customer ? signed : -signed;

            decimal variance = reportOutstanding - glOutstanding;

            // Variance must exceed 0.01 in absolute value to be flagged, so a difference of
            // exactly 0.01 passes.
            rows.Add(new OutstandingReconciliationRowDto(
                ledgerId, meta.Name, meta.Total, unalloc,
                reportOutstanding, glOutstanding, variance,
                Math.Abs(variance) > 0.01m));
        }

        return rows;
    }
}
