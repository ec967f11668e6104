using System.Text.Json.Serialization;

namespace RenreRa.Application.Interfaces;

/// <summary>Monthly GST return data built from posted sales, purchases and returns.</summary>
public interface IGstFilingService
{
    /// <summary>The GSTR-1 upload JSON for start..end; returnPeriod is "MMyyyy", e.g. "072024".</summary>
    Task<Gstr1Json> BuildGstr1JsonAsync(long companyId, long financialYearId, string gstin, string returnPeriod, DateOnly start, DateOnly end, CancellationToken cancellationToken = default);
    Task<Gstr3bSummary> BuildGstr3bSummaryAsync(long companyId, long financialYearId, DateOnly start, DateOnly end, CancellationToken cancellationToken = default);
}

public sealed record Gstr1Json(
    [property: JsonPropertyName("gstin")] string Gstin,
    [property: JsonPropertyName("fp")] string ReturnPeriod,
    [property: JsonPropertyName("b2b")] IReadOnlyList<Gstr1B2b> B2b,
    [property: JsonPropertyName("b2cs")] IReadOnlyList<Gstr1B2cs> B2cs,
    [property: JsonPropertyName("hsn")] Gstr1Hsn Hsn);

/// <summary>Invoices to one registered customer (ctin).</summary>
public sealed record Gstr1B2b([property: JsonPropertyName("ctin")] string Ctin, [property: JsonPropertyName("inv")] IReadOnlyList<Gstr1Invoice> Invoices);

/// <summary>Date is dd-MM-yyyy; PlaceOfSupply is the two-digit state code.</summary>
public sealed record Gstr1Invoice(
    [property: JsonPropertyName("inum")] string Number,
    [property: JsonPropertyName("idt")] string Date,
    [property: JsonPropertyName("val")] decimal Value,
    [property: JsonPropertyName("pos")] string PlaceOfSupply,
    [property: JsonPropertyName("itms")] IReadOnlyList<Gstr1Item> Items);

public sealed record Gstr1Item([property: JsonPropertyName("num")] int Number, [property: JsonPropertyName("itm_det")] Gstr1TaxDetail Detail);

public sealed record Gstr1TaxDetail(
    [property: JsonPropertyName("rt")] decimal Rate,
    [property: JsonPropertyName("txval")] decimal Taxable,
    [property: JsonPropertyName("iamt")] decimal Igst,
    [property: JsonPropertyName("camt")] decimal Cgst,
    [property: JsonPropertyName("samt")] decimal Sgst);

/// <summary>Unregistered sales summed by supply type ("INTRA"/"INTER"), place of supply and rate.</summary>
public sealed record Gstr1B2cs(
    [property: JsonPropertyName("sply_ty")] string SupplyType,
    [property: JsonPropertyName("pos")] string PlaceOfSupply,
    [property: JsonPropertyName("rt")] decimal Rate,
    [property: JsonPropertyName("txval")] decimal Taxable,
    [property: JsonPropertyName("iamt")] decimal Igst,
    [property: JsonPropertyName("camt")] decimal Cgst,
    [property: JsonPropertyName("samt")] decimal Sgst);

public sealed record Gstr1Hsn([property: JsonPropertyName("data")] IReadOnlyList<Gstr1HsnRow> Data);

public sealed record Gstr1HsnRow(
    [property: JsonPropertyName("num")] int Number,
    [property: JsonPropertyName("hsn_sc")] string HsnSac,
    [property: JsonPropertyName("qty")] decimal Qty,
    [property: JsonPropertyName("txval")] decimal Taxable,
    [property: JsonPropertyName("iamt")] decimal Igst,
    [property: JsonPropertyName("camt")] decimal Cgst,
    [property: JsonPropertyName("samt")] decimal Sgst);

public sealed record Gstr3bTax(decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst);

/// <summary>3.1(a) outward supplies net of returns, 4 eligible input tax credit net of returns, and output minus ITC per head.</summary>
public sealed record Gstr3bSummary(DateOnly From, DateOnly To, Gstr3bTax OutwardSupplies, Gstr3bTax InputTaxCredit, Gstr3bTax NetPayable);
