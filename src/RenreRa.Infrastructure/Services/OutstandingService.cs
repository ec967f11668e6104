/*
 * Works out what is still owed on single sales and purchase invoices, and turns per-party
 * outstanding rows into ageing reports and dashboard totals. An invoice's balance is its grand
 * total less the amount recorded on the invoice, allocations from posted receipts or payments, and
 * posted returns. Ageing reports read each company's day thresholds (stored as JSON, with built-in
 * defaults) and sort each row's outstanding amount into labelled bands per party. Dashboards total
 * the same rows into due and overdue figures plus the five largest parties. Customer and supplier
 * statements are passed straight to the accounting report service.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class OutstandingService : IOutstandingService
{
    private readonly FinanceDbContext _db;
    /// <summary>
    /// Used only by the two statement methods, which pass their arguments through unchanged.
    /// </summary>
    private readonly IAccountingReportService _accountingReports;

    public OutstandingService(FinanceDbContext dbContext, IAccountingReportService accountingReports)
    {
        _db = dbContext;
        _accountingReports = accountingReports;
    }

    /// <inheritdoc/>
    public async Task<InvoiceOutstandingDto?> GetInvoiceOutstandingAsync(long salesInvoiceId, CancellationToken cancellationToken = default)
    {
        var invoice = await _db.SalesInvoices
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, cancellationToken);
        if (invoice is null)
        {
            return null;
        }

        // Only allocations whose receipt is posted are counted. The nullable cast lets an empty
        // set sum to null, which the formula below treats as zero.
        var allocatedToInvoice = await _db.ReceiptAllocations
            .Where(ra => ra.SalesInvoiceId == salesInvoiceId
                         && _db.Receipts.Any(r => r.Id == ra.ReceiptId && r.Status == ReceiptPaymentStatus.Posted))
            .SumAsync(ra => (decimal?)ra.AllocatedAmount, cancellationToken);

        var returnsAgainstInvoice = await _db.SalesReturns
            .Where(sr => sr.OriginalInvoiceId == salesInvoiceId && sr.Status == VoucherStatus.Posted)
            .SumAsync(sr => (decimal?)sr.GrandTotal, cancellationToken);

        // Nothing clamps this, so it can go negative. For example, 1000 total, 200 received on the
        // invoice, 700 allocated from posted receipts and 200 of posted returns gives -100.
        decimal outstanding = invoice.GrandTotal - invoice.AmountReceived - (allocatedToInvoice ?? 0m) - (returnsAgainstInvoice ?? 0m);

        // The status is the enum member's name in lower case.
        return new InvoiceOutstandingDto(invoice.Id, outstanding, invoice.CustomerLedgerId, invoice.Status.ToString().ToLowerInvariant());
    }

    public async Task<PurchaseInvoiceOutstandingDto?> GetPurchaseInvoiceOutstandingAsync(
        long purchaseInvoiceId, CancellationToken cancellationToken)
    {
        var invoice = await _db.PurchaseInvoices
            .FirstOrDefaultAsync(i => i.Id == purchaseInvoiceId, cancellationToken);
        if (invoice is null) return null;

        // Posted-payment knock-off (mirrors the sales side, scoped to purchase allocations).
        decimal paymentKnockedOff = await _db.PaymentAllocations
            .Where(pa => pa.PurchaseInvoiceId == purchaseInvoiceId
                         && _db.Payments.Any(p =>
                             p.Id == pa.PaymentId && p.Status == ReceiptPaymentStatus.Posted))
            .SumAsync(pa => (decimal?)pa.AllocatedAmount, cancellationToken) ?? 0m;

        // Posted purchase-return credit, applied against this invoice from the return side.
        decimal returnSupplierSettled = await _db.PurchaseReturns
            .Where(r => r.OriginalInvoiceId == purchaseInvoiceId
                        && r.Status == VoucherStatus.Posted)
            .SumAsync(r => (decimal?)r.GrandTotal, cancellationToken) ?? 0m;

        // This mirrors the sales formula. Only posted payments and posted returns
        // count, and a negative result is passed through unchanged.
        decimal outstanding = invoice.GrandTotal - invoice.AmountPaid - paymentKnockedOff - returnSupplierSettled;

        return new PurchaseInvoiceOutstandingDto(
            invoice.Id,
            outstanding,
            invoice.SupplierLedgerId,
            invoice.Status.ToString().ToLowerInvariant());
    }

    public async Task<AgeingReportDto> GetCustomerAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var buckets = await GetAgeingBucketsAsync(companyId, cancellationToken);
        // The as-of date is passed so that only documents dated by then count and days overdue are
        // measured to that date. Invoices already marked fully received are still excluded by the
        // default filter.
        var rows = await ListCustomerOutstandingAsync(companyId, financialYearId, asOfDate: asOfDate, cancellationToken: cancellationToken);
        return BuildAgeingReport(rows, buckets);
    }

    /// <summary>
    /// Same flow as the customer ageing, over supplier rows limited to the as-of date.
    /// </summary>
    public async Task<AgeingReportDto> GetSupplierAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var buckets = await GetAgeingBucketsAsync(companyId, cancellationToken);
        var rows = await ListSupplierOutstandingAsync(companyId, financialYearId, asOfDate: asOfDate, cancellationToken: cancellationToken);
        return BuildAgeingReport(rows, buckets);
    }

    /// <summary>
    /// Customer and supplier statements differ only in the ledger id they pass. Date bounds are
    /// optional and handled by the report service.
    /// </summary>
    public Task<LedgerReportDto> GetCustomerStatementAsync(long companyId, long financialYearId, long customerLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
        => _accountingReports.GetLedgerReportAsync(companyId, financialYearId, customerLedgerId, fromDate, toDate, cancellationToken);

    public Task<LedgerReportDto> GetSupplierStatementAsync(long companyId, long financialYearId, long supplierLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
        => _accountingReports.GetLedgerReportAsync(companyId, financialYearId, supplierLedgerId, fromDate, toDate, cancellationToken);

    public async Task<OutstandingDashboardDto> GetCollectionDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        // No as-of date is given, so the days are counted against today's UTC date.
        var rows = await ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        return Summarize(rows);
    }

    /// <summary>
    /// No as-of date is passed here either, so overdue days are counted up to the current date.
    /// </summary>
    public async Task<OutstandingDashboardDto> GetPaymentDueDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        var rows = await ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        return Summarize(rows);
    }

    /// <summary>
    /// With these defaults the bands are Current, 1-30, 31-60, 61-90, 91-180, 181-365 and 366+.
    /// </summary>
    private static readonly int[] DefaultAgeingBuckets = [30, 60, 90, 180, 365];

    private async Task<int[]> GetAgeingBucketsAsync(long companyId, CancellationToken cancellationToken)
    {
        var json = await _db.Companies.Where(c => c.Id == companyId).Select(c => c.AgeingBucketsJson)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing company also gives a null value here and gets the defaults. So the array
        // handed on is never empty, which the label code needs because it reads the last element.
        if (string.IsNullOrWhiteSpace(json)) return DefaultAgeingBuckets;
        // Malformed JSON, a literal null or an empty list also falls back to the defaults, rather
        // than failing the report.
        try { var parsed = JsonSerializer.Deserialize<int[]>(json); return parsed is { Length: > 0 } ? parsed : DefaultAgeingBuckets; }
        catch (JsonException) { return DefaultAgeingBuckets; }
    }

    /// <summary>
    /// Walks the thresholds in stored order and picks the first one the days fit under. With the
    /// defaults, 45 days gives "31-60", 400 gives "366+", and 0 or less gives "Current". The
    /// thresholds are not sorted, so they must be stored in ascending order to give sensible
    /// ranges.
    /// </summary>
    private static string BucketLabel(int daysOverdue, int[] buckets)
    {
        if (daysOverdue <= 0) return "Current";
        for (var i = 0; i < buckets.Length; i++)
        {
            var from = i == 0 ? 1 : buckets[i - 1] + 1;
            if (daysOverdue <= buckets[i]) return $"{from}-{buckets[i]}";
        }
        return $"{buckets[^1] + 1}+";
    }

    /// <summary>
    /// Must build labels exactly as BucketLabel does. Any label BucketLabel produces that is
    /// missing here would have its amount dropped from the report rows.
    /// </summary>
    private static IReadOnlyList<string> BucketLabels(int[] buckets)
    {
        var labels = new List<string> { "Current" };
        for (var i = 0; i < buckets.Length; i++)
            labels.Add($"{(i == 0 ? 1 : buckets[i - 1] + 1)}-{buckets[i]}");
        labels.Add($"{buckets[^1] + 1}+");
        return labels;
    }

    private static AgeingReportDto BuildAgeingReport(IReadOnlyList<PartyInvoiceOutstandingDto> rows, int[] buckets)
    {
        var labels = BucketLabels(buckets);
        // The tuple is a value type, so each change is made on a copy and written back into the
        // dictionary. The Amounts dictionary is shared by reference, but Total has to be rebuilt
        // each time.
        var grouped = new Dictionary<long, (string PartyName, Dictionary<string, decimal> Amounts, decimal Total)>();
        foreach (var row in rows)
        {
            if (!grouped.TryGetValue(row.PartyId, out var g))
                g = (row.PartyName, [], 0m);
            // Rows with null days, meaning nothing is outstanding, are treated as -1 and land in
            // Current.
            var label = BucketLabel(row.DaysOverdue ?? -1, buckets);
            g.Amounts[label] = (g.Amounts.GetValueOrDefault(label)) + row.Outstanding;
            g = (g.PartyName, g.Amounts, g.Total + row.Outstanding);
            grouped[row.PartyId] = g;
        }
        // Every party row gets an entry for every label, with zero where no amount fell into that
        // band, so all rows have the same columns.
        var list = grouped.Select(kv => new AgeingRowDto(kv.Key, kv.Value.PartyName, kv.Value.Total,
            labels.ToDictionary(l => l, l => kv.Value.Amounts.GetValueOrDefault(l)))).ToList();
        return new AgeingReportDto(labels, list);
    }

    /// <summary>
    /// Negative days mean not yet due. The figures overlap and do not add up to the total. For
    /// example, a row 120 days overdue counts in overdue, over30 and over90. A row at -3 counts in
    /// current and dueThisWeek.
    /// </summary>
    private static OutstandingDashboardDto Summarize(IReadOnlyList<PartyInvoiceOutstandingDto> rows)
    {
        var total = 0m; var current = 0m; var overdue = 0m; var dueToday = 0m;
        var dueThisWeek = 0m; var over30 = 0m; var over90 = 0m;
        var byParty = new Dictionary<long, (string Name, decimal Out)>();
        foreach (var r in rows)
        {
            total += r.Outstanding;
            if (r.DaysOverdue is null or <= 0) current += r.Outstanding; else overdue += r.Outstanding;
            if (r.DaysOverdue == 0) dueToday += r.Outstanding;
            // Due today or within the next six days.
            if (r.DaysOverdue is >= -6 and <= 0) dueThisWeek += r.Outstanding;
            if (r.DaysOverdue is > 30) over30 += r.Outstanding;
            if (r.DaysOverdue is > 90) over90 += r.Outstanding;
            var cur = byParty.TryGetValue(r.PartyId, out var p) ? p.Out : 0m;
            byParty[r.PartyId] = (r.PartyName, cur + r.Outstanding);
        }
        // Parties are ranked by their summed outstanding across all their rows, not by any single
        // invoice. Fewer than five parties gives a shorter list.
        var top = byParty.Select(kv => new DashboardTopPartyDto(kv.Key, kv.Value.Name, kv.Value.Out))
            .OrderByDescending(t => t.Amount).Take(5).ToList();
        return new OutstandingDashboardDto(total, current, overdue, dueToday, dueThisWeek, over30, over90, top);
    }
}
