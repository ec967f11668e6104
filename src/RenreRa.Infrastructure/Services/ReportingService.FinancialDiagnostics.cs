/*
 * Builds a list of financial health problems for one company and financial year as of a date. It
 * runs a fixed series of checks in order: the trial balance and balance sheet, customer and
 * supplier outstanding reconciliation, required company settings, stock valuation against the
 * Inventory ledger, and negative stock. Each failed check appends a DiagnosticProblemDto. A
 * passing check adds nothing, so the caller receives the problems in check order. The report,
 * outstanding, valuation and database services come from fields declared elsewhere in the class.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    /// <summary>
    /// Returns an empty list when every check passes. FirstAsync throws if no company has the given
    /// id, so no partial list is returned in that case.
    /// </summary>
    public async Task<IReadOnlyList<RenreRa.Application.DTOs.Reporting.DiagnosticProblemDto>> GetFinancialDiagnosticsAsync(
        long companyId,
        long financialYearId,
        DateOnly asOfDate,
        CancellationToken cancellationToken)
    {
        var diagnostics = new List<DiagnosticProblemDto>();

        // Trial Balance / Balance Sheet own sums, and each side's ledger balance against the
        // invoice-wise outstanding recomputation.
        var trial = await _accountingReports.GetTrialBalanceAsync(companyId, financialYearId, asOfDate, cancellationToken);
        // Balanced comes from the trial balance report. This method only reports the closing debit
        // and credit totals to two decimals.
        if (!trial.Balanced)
        {
            diagnostics.Add(new DiagnosticProblemDto("Trial Balance out of balance", $"Dr {trial.Totals.ClosingDebit:F2} vs Cr {trial.Totals.ClosingCredit:F2}", DiagnosticImpact.Critical, Remediation: "Investigate unbalanced postings — this should be impossible if only the accounting engine ever wrote vouchers."));
        }
        var bs = await _accountingReports.GetBalanceSheetAsync(companyId, financialYearId, asOfDate, cancellationToken);
        if (!bs.Balanced)
        {
            diagnostics.Add(new DiagnosticProblemDto("Balance Sheet does not balance (Assets ≠ Liabilities + Equity)", $"Assets {bs.TotalAssets:F2} vs L+E {bs.TotalLiabilitiesSide:F2}", DiagnosticImpact.Critical, Remediation: "Check account-group nature assignment for any ledger."));
        }
        // Only rows marked Flagged become warnings, one per ledger, with the ledger name as the
        // location and the signed difference as remediation text.
        foreach (var row in (await _outstanding.GetOutstandingReconciliationAsync(companyId, financialYearId, LedgerType.Customer, asOfDate, cancellationToken)).Where(x => x.Flagged))
        {
            diagnostics.Add(new DiagnosticProblemDto("Customer ledger balance does not match invoice-wise outstanding", row.Name, DiagnosticImpact.Warning, Remediation: $"Difference of ₹{row.Difference:F2} — check for a receipt allocated to the wrong invoice."));
        }
        foreach (var row in (await _outstanding.GetOutstandingReconciliationAsync(companyId, financialYearId, LedgerType.Supplier, asOfDate, cancellationToken)).Where(x => x.Flagged))
        {
            diagnostics.Add(new DiagnosticProblemDto("Supplier ledger balance does not match invoice-wise outstanding", row.Name, DiagnosticImpact.Warning, Remediation: $"Difference of ₹{row.Difference:F2} — check for a payment allocated to the wrong invoice."));
        }

        // Company ledger roles / required configuration.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, cancellationToken);
        // The godown setting is checked alongside the ledger settings. Each null value adds its
        // own warning, so a company missing both the Round Off ledger and the default godown gets
        // two entries.
        foreach (var (field, label) in new[] { (company.SalesLedgerId, "Sales ledger"), (company.PurchaseLedgerId, "Purchase ledger"), (company.RoundOffLedgerId, "Round Off ledger"), (company.DefaultGodownId, "Default godown"), (company.InventoryLedgerId, "Inventory ledger"), (company.CogsLedgerId, "COGS ledger") })
        {
            if (field is null)
            {
                diagnostics.Add(new DiagnosticProblemDto($"Missing ledger configuration: {label}", "Company setup", DiagnosticImpact.Warning, $"Configure {label} for this company."));
            }
        }

        // Valuation of active items vs the Inventory ledger balance.
        if (company.InventoryLedgerId is { } inventoryLedgerId)
        {
            // Only active items are valued. Each item costs a separate valuation call, so the run
            // time grows with the item count.
            var itemIds = await _db.Items.Where(i => i.CompanyId == companyId && i.IsActive).Select(i => i.Id).ToListAsync(cancellationToken);
            decimal stockValue = 0;
            foreach (var itemId in itemIds)
            {
                var summary = await _valuation.GetValuationSummaryAsync(companyId, itemId, null, cancellationToken);
                stockValue += summary.Value;
            }
            var ledger = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, inventoryLedgerId, null, asOfDate, cancellationToken);
            // The closing balance is converted to a debit-positive figure. For example, a closing
            // of 500 Cr becomes -500 and can then be compared with the positive stock value.
            var ledgerBalance = ledger!.Closing.Side == "Dr" ? ledger.Closing.Amount : -ledger.Closing.Amount;
            // The 0.01 tolerance absorbs rounding. A valuation of 1000.00 against a ledger of
            // 999.995 differs by 0.005 and adds no entry.
            if (Math.Abs(stockValue - ledgerBalance) > 0.01m)
            {
                diagnostics.Add(new DiagnosticProblemDto("Stock valuation does not match the Inventory ledger balance", $"Valuation ₹{stockValue:F2} vs Ledger ₹{ledgerBalance:F2}", DiagnosticImpact.Warning, Remediation: "Expected — Purchase never posts to Inventory in this build, only Sales/Returns move it via COGS. A running gap between the two is a known limitation, not a bug, unless it grows unexpectedly."));
            }
        }

        // Negative stock per item and godown.
        var negative = await _db.StockLedgers.Where(sl => sl.CompanyId == companyId).GroupBy(sl => new { sl.ItemId, sl.GodownId }).Select(g => new { g.Key.ItemId, g.Key.GodownId, OnHand = g.Sum(x => x.QtyIn) - g.Sum(x => x.QtyOut) }).Where(x => x.OnHand < 0).ToListAsync(cancellationToken);
        // On hand is the sum of QtyIn minus the sum of QtyOut per item and godown pair, across all
        // of the company's stock entries with no date filter. For example, 5 in and 8 out gives
        // -3, which is reported.
        if (negative.Count > 0)
        {
            // Names are loaded only for the items and godowns that appear in the negative rows, to
            // keep the lookups small.
            var itemNames = await _db.Items.Where(i => negative.Select(n => n.ItemId).Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.Name, cancellationToken);
            var godownNames = await _db.Godowns.Where(g => negative.Select(n => n.GodownId).Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
            foreach (var row in negative)
            {
                // A null GodownId or a godown id with no loaded name is shown as the unspecified
                // godown. A missing item name interpolates as empty text.
                var godown = row.GodownId is null || !godownNames.TryGetValue(row.GodownId.Value, out var g) ? null : g;
                diagnostics.Add(new DiagnosticProblemDto("Negative stock", $"{itemNames.GetValueOrDefault(row.ItemId)} @ {godown ?? "unspecified godown"}", DiagnosticImpact.Critical, Remediation: $"On hand: {row.OnHand}. Check the company's negative stock policy and recent transactions."));
            }
        }

        return diagnostics;
    }
}
