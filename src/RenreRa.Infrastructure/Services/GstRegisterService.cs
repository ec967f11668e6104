/*
 * Builds a GST register for one company and financial year by running four EF Core queries over
 * posted sales invoices, purchase invoices, sales returns and purchase returns. Each query joins a
 * document to its line items and its party ledger, so it yields one row per line item. The four
 * lists are merged in memory, narrowed by an optional date range, sorted and mapped to public rows
 * that carry a supply classification. Totals are then summed from those final rows, so they match
 * exactly what is returned.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// GST Register — consolidated list of all taxable documents (sales/purchase invoices and returns)
/// for a company + financial year, with GST breakdown.
/// Pure data query; no side effects.
/// </summary>
public sealed class GstRegisterService : IGstRegisterService
{
    /// <summary>
    /// The four queries are awaited one after another because a single DbContext does not allow
    /// concurrent operations, so running them in parallel on this field would throw.
    /// </summary>
    private readonly FinanceDbContext _db;
    public GstRegisterService(FinanceDbContext dbContext) { _db = dbContext; }

    /// <summary>
    /// Internal projection shared by the four queries. Status is always "posted" because each query
    /// reads only posted documents.
    /// </summary>
    private sealed record Row(DateOnly DocDate, string DocType, string DocNumber, string PartyName, string Gstin,
        string HsnSac, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, string PlaceOfSupply, string Status);

    /// <summary>
    /// Rows are per line item, not per document: an invoice with three items gives three rows that
    /// share the same date and number. Because the joins are inner joins, a document with no items,
    /// or with no matching ledger, gives no rows at all.
    /// </summary>
    public async Task<GstRegisterResult> GetGstRegisterAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        // Sales invoices
        var sales = await (
            from si in _db.SalesInvoices
            join sii in _db.SalesInvoiceItems on si.Id equals sii.InvoiceId
            join cl in _db.Ledgers on si.CustomerLedgerId equals cl.Id
            where si.CompanyId == companyId && si.FinancialYearId == financialYearId && si.Status == VoucherStatus.Posted
            select new Row(
                si.InvoiceDate, "Sales Invoice", si.InvoiceNumber, cl.Name,
                si.CustomerGstin, sii.HsnSac,
                sii.TaxableValue, sii.CgstAmount, sii.SgstAmount, sii.IgstAmount,
                si.PlaceOfSupplyStateCode, "posted"
            )).ToListAsync(cancellationToken);

        // Purchase invoices
        var purchases = await (
            from pi in _db.PurchaseInvoices
            join pii in _db.PurchaseInvoiceItems on pi.Id equals pii.InvoiceId
            join sl in _db.Ledgers on pi.SupplierLedgerId equals sl.Id
            where pi.CompanyId == companyId && pi.FinancialYearId == financialYearId && pi.Status == VoucherStatus.Posted
            select new Row(
                pi.InvoiceDate, "Purchase Invoice", pi.InvoiceNumber, sl.Name,
                pi.SupplierGstin, pii.HsnSac,
                pii.TaxableValue, pii.CgstAmount, pii.SgstAmount, pii.IgstAmount,
                pi.PlaceOfSupplyStateCode, "posted"
            )).ToListAsync(cancellationToken);

        // Sales returns
        var salesReturns = await (
            from sr in _db.SalesReturns
            join sri in _db.SalesReturnItems on sr.Id equals sri.ReturnId
            join cl in _db.Ledgers on sr.CustomerLedgerId equals cl.Id
            where sr.CompanyId == companyId && sr.FinancialYearId == financialYearId && sr.Status == VoucherStatus.Posted
            select new Row(
                sr.ReturnDate, "Sales Return", sr.ReturnNumber, cl.Name,
                sr.CustomerGstin, sri.HsnSac,
                sri.TaxableValue, sri.CgstAmount, sri.SgstAmount, sri.IgstAmount,
                sr.PlaceOfSupplyStateCode, "posted"
            )).ToListAsync(cancellationToken);

        // Purchase returns
        var purchaseReturns = await (
            from pr in _db.PurchaseReturns
            join pri in _db.PurchaseReturnItems on pr.Id equals pri.ReturnId
            join sl in _db.Ledgers on pr.SupplierLedgerId equals sl.Id
            where pr.CompanyId == companyId && pr.FinancialYearId == financialYearId && pr.Status == VoucherStatus.Posted
            select new Row(
                pr.ReturnDate, "Purchase Return", pr.ReturnNumber, sl.Name,
                pr.SupplierGstin, pri.HsnSac,
                pri.TaxableValue, pri.CgstAmount, pri.SgstAmount, pri.IgstAmount,
                pr.PlaceOfSupplyStateCode, "posted"
            )).ToListAsync(cancellationToken);

        // Concat works on the lists already loaded, so the date filters below run in memory after
        // every posted document of the year has been fetched.
        var all = sales.Concat(purchases).Concat(salesReturns).Concat(purchaseReturns);

        // Both bounds are inclusive and a null bound leaves that side open, so a from date of 1
        // April with no to date keeps every row dated 1 April or later.
        if (fromDate.HasValue) all = all.Where(r => r.DocDate >= fromDate.Value);
        if (toDate.HasValue) all = all.Where(r => r.DocDate <= toDate.Value);

        // Ties on date sort alphabetically by document label, e.g. Purchase Invoice, then Purchase
        // Return, then Sales Invoice. Numbers compare as strings, so INV-10 comes before INV-9.
        // Any IGST above zero marks a row Interstate, and zero or below marks it Intrastate.
        var result = all
            .OrderBy(r => r.DocDate).ThenBy(r => r.DocType).ThenBy(r => r.DocNumber)
            .ToList()
            .Select(r => new GstRegisterRow(
                r.DocDate, r.DocType, r.DocNumber, r.PartyName, r.Gstin, r.HsnSac,
                r.Taxable, r.Cgst, r.Sgst, r.Igst,
                r.PlaceOfSupply,
                r.Igst > 0m ? "Interstate" : "Intrastate",
                r.Status))
            .ToList();

        // Amounts are summed as stored from all four document kinds together, and returns are not
        // subtracted from invoices here.
        var totalTaxable = result.Sum(r => r.Taxable);
        var totalCgst = result.Sum(r => r.Cgst);
        var totalSgst = result.Sum(r => r.Sgst);
        var totalIgst = result.Sum(r => r.Igst);

        // Grand total adds the taxable value to all three taxes, e.g. taxable 1000, CGST 90, SGST
        // 90 and IGST 0 give 1180. If no rows are returned, every total is zero.
        return new GstRegisterResult(result, new GstRegisterTotals(
            totalTaxable, totalCgst, totalSgst, totalIgst,
            totalTaxable + totalCgst + totalSgst + totalIgst));
    }
}
