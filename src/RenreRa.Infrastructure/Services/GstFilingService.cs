/*
 * Builds GSTR-1 and GSTR-3B figures for one company, financial year and inclusive date range. It
 * loads item lines of posted sales invoices and sales returns as Line records, then groups and
 * sums them in memory. Return lines carry Sign -1, so Signed nets them out, while B2B uses invoice
 * lines only. GSTR-3B also reads purchase invoices and purchase returns and sets this input credit
 * against output tax per head. Every total is rounded once, to two places, after summing.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// GSTR-1 upload JSON and GSTR-3B summary for one return period, read from the item lines of
/// posted sales and purchase invoices and returns dated within start..end.
/// </summary>
public sealed class GstFilingService : IGstFilingService
{
    private readonly FinanceDbContext _db;
    public GstFilingService(FinanceDbContext dbContext) { _db = dbContext; }

    /// <summary>One item line; Sign is -1 for return lines so that sums come out net of returns.</summary>
    private sealed record Line(long DocId, string DocNumber, DateOnly DocDate, string? Gstin, string PlaceOfSupply, decimal DocValue,
        string? HsnSac, decimal Qty, decimal Rate, decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, int Sign);

    public async Task<Gstr1Json> BuildGstr1JsonAsync(long companyId, long financialYearId, string gstin, string returnPeriod, DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
    {
        // The two queries are awaited one after the other, as one DbContext allows only one
        // operation at a time. In B2B, lines of one invoice are grouped by combined rate and
        // numbered from 1. Example: lines at 18 and 5 give item 1 at 5 and item 2 at 18. DocValue
        // is the GrandTotal repeated on every line, so it is read from the first line, not summed.
        var lines = (await SalesLinesAsync(companyId, financialYearId, start, end, cancellationToken))
            .Concat(await SalesReturnLinesAsync(companyId, financialYearId, start, end, cancellationToken)).ToList();

        // B2B lists each registered customer's invoices with their lines summed per rate.
        var b2b = lines.Where(l => l.Sign > 0 && !string.IsNullOrEmpty(l.Gstin))
            .GroupBy(l => l.Gstin!).OrderBy(g => g.Key)
            .Select(g => new Gstr1B2b(g.Key, g.GroupBy(l => l.DocId).OrderBy(d => d.First().DocDate).ThenBy(d => d.First().DocNumber)
                .Select(d => new Gstr1Invoice(d.First().DocNumber, d.First().DocDate.ToString("dd-MM-yyyy"), d.First().DocValue, d.First().PlaceOfSupply,
                    d.GroupBy(l => l.Rate).OrderBy(r => r.Key)
                        .Select((r, i) => new Gstr1Item(i + 1, new Gstr1TaxDetail(r.Key, Sum(r, l => l.Taxable), Sum(r, l => l.Igst), Sum(r, l => l.Cgst), Sum(r, l => l.Sgst))))
                        .ToList()))
                .ToList()))
            .ToList();

        // B2CS sums sales to unregistered customers, net of their returns; any IGST makes a line inter-state.
        var b2cs = lines.Where(l => string.IsNullOrEmpty(l.Gstin))
            .GroupBy(l => (SupplyType: l.Igst != 0m ? "INTER" : "INTRA", l.PlaceOfSupply, l.Rate))
            .OrderBy(g => g.Key.PlaceOfSupply).ThenBy(g => g.Key.Rate)
            .Select(g => new Gstr1B2cs(g.Key.SupplyType, g.Key.PlaceOfSupply, g.Key.Rate,
                Signed(g, l => l.Taxable), Signed(g, l => l.Igst), Signed(g, l => l.Cgst), Signed(g, l => l.Sgst)))
            .ToList();

        // HSN rows take invoices and returns of every customer. Lines with no code fall under an
        // empty-string key. Quantity is netted by Sign but not rounded. In B2CS above, supply type
        // comes from each line, so one place and rate can yield both an INTER and an INTRA row.
        var hsn = lines.GroupBy(l => l.HsnSac ?? string.Empty).OrderBy(g => g.Key)
            .Select((g, i) => new Gstr1HsnRow(i + 1, g.Key, g.Sum(l => l.Sign * l.Qty),
                Signed(g, l => l.Taxable), Signed(g, l => l.Igst), Signed(g, l => l.Cgst), Signed(g, l => l.Sgst)))
            .ToList();

        return new Gstr1Json(gstin, returnPeriod, b2b, b2cs, new Gstr1Hsn(hsn));
    }

    public async Task<Gstr3bSummary> BuildGstr3bSummaryAsync(long companyId, long financialYearId, DateOnly start, DateOnly end, CancellationToken cancellationToken = default)
    {
        // Output tax nets sales returns against sales through Total. These are the same lines
        // GSTR-1 reads.
        var outward = Total((await SalesLinesAsync(companyId, financialYearId, start, end, cancellationToken))
            .Concat(await SalesReturnLinesAsync(companyId, financialYearId, start, end, cancellationToken)));

        // Purchase columns are summed in memory and rounded only after returns are subtracted.
        // Example: purchase IGST totalling 100.005, less 0 on returns, gives 100.01.
        var purchases = await (
            from pi in _db.PurchaseInvoices
            join pii in _db.PurchaseInvoiceItems on pi.Id equals pii.InvoiceId
            where pi.CompanyId == companyId && pi.FinancialYearId == financialYearId && pi.Status == VoucherStatus.Posted
                && pi.InvoiceDate >= start && pi.InvoiceDate <= end
            select new Gstr3bTax(pii.TaxableValue, pii.IgstAmount, pii.CgstAmount, pii.SgstAmount)).ToListAsync(cancellationToken);
        var purchaseReturns = await (
            from pr in _db.PurchaseReturns
            join pri in _db.PurchaseReturnItems on pr.Id equals pri.ReturnId
            where pr.CompanyId == companyId && pr.FinancialYearId == financialYearId && pr.Status == VoucherStatus.Posted
                && pr.ReturnDate >= start && pr.ReturnDate <= end
            select new Gstr3bTax(pri.TaxableValue, pri.IgstAmount, pri.CgstAmount, pri.SgstAmount)).ToListAsync(cancellationToken);
        var itc = new Gstr3bTax(
            Round(purchases.Sum(t => t.Taxable) - purchaseReturns.Sum(t => t.Taxable)),
            Round(purchases.Sum(t => t.Igst) - purchaseReturns.Sum(t => t.Igst)),
            Round(purchases.Sum(t => t.Cgst) - purchaseReturns.Sum(t => t.Cgst)),
            Round(purchases.Sum(t => t.Sgst) - purchaseReturns.Sum(t => t.Sgst)));

        // Tax is payable per head; the net row carries no taxable value.
        var net = new Gstr3bTax(0m, outward.Igst - itc.Igst, outward.Cgst - itc.Cgst, outward.Sgst - itc.Sgst);
        // The net heads are not floored at zero: input credit above output tax leaves a negative
        // head.
        return new Gstr3bSummary(start, end, outward, itc, net);
    }

    /// <summary>
    /// Both date bounds are inclusive, and the financial-year filter applies too. Rate is the sum
    /// of the three rate columns, so a line at 9 CGST plus 9 SGST groups at 18.
    /// </summary>
    private Task<List<Line>> SalesLinesAsync(long companyId, long financialYearId, DateOnly start, DateOnly end, CancellationToken cancellationToken) => (
        from si in _db.SalesInvoices
        join sii in _db.SalesInvoiceItems on si.Id equals sii.InvoiceId
        where si.CompanyId == companyId && si.FinancialYearId == financialYearId && si.Status == VoucherStatus.Posted
            && si.InvoiceDate >= start && si.InvoiceDate <= end
        orderby si.Id, sii.LineNo
        select new Line(si.Id, si.InvoiceNumber, si.InvoiceDate, si.CustomerGstin, si.PlaceOfSupplyStateCode, si.GrandTotal,
            sii.HsnSac, sii.Qty, sii.IgstRate + sii.CgstRate + sii.SgstRate, sii.TaxableValue, sii.IgstAmount, sii.CgstAmount, sii.SgstAmount, 1)
    ).ToListAsync(cancellationToken);

    /// <summary>
    /// Mirrors SalesLinesAsync for sales returns, filtered on ReturnDate and signed -1.
    /// </summary>
    private Task<List<Line>> SalesReturnLinesAsync(long companyId, long financialYearId, DateOnly start, DateOnly end, CancellationToken cancellationToken) => (
        from sr in _db.SalesReturns
        join sri in _db.SalesReturnItems on sr.Id equals sri.ReturnId
        where sr.CompanyId == companyId && sr.FinancialYearId == financialYearId && sr.Status == VoucherStatus.Posted
            && sr.ReturnDate >= start && sr.ReturnDate <= end
        orderby sr.Id, sri.LineNo
        select new Line(sr.Id, sr.ReturnNumber, sr.ReturnDate, sr.CustomerGstin, sr.PlaceOfSupplyStateCode, sr.GrandTotal,
            sri.HsnSac, sri.Qty, sri.IgstRate + sri.CgstRate + sri.SgstRate, sri.TaxableValue, sri.IgstAmount, sri.CgstAmount, sri.SgstAmount, -1)
    ).ToListAsync(cancellationToken);

    private static Gstr3bTax Total(IEnumerable<Line> lines)
    {
        var list = lines.ToList();
        return new Gstr3bTax(Signed(list, l => l.Taxable), Signed(list, l => l.Igst), Signed(list, l => l.Cgst), Signed(list, l => l.Sgst));
    }

    /// <summary>
    /// Sum ignores Sign and is used only inside B2B, whose lines are all invoice lines. Signed
    /// multiplies by Sign first. Rounding happens once per total. Example: lines of 0.004 and 0.004
    /// sum to 0.008, which rounds to 0.01. A negative midpoint such as -0.125 becomes -0.13.
    /// </summary>
    private static decimal Sum(IEnumerable<Line> lines, Func<Line, decimal> value) => Round(lines.Sum(value));
    private static decimal Signed(IEnumerable<Line> lines, Func<Line, decimal> value) => Round(lines.Sum(l => l.Sign * value(l)));
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
