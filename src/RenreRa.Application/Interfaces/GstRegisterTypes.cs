/*
 * Records for a GST register: each row holds one document's date, type, number, party, GSTIN,
 * HSN/SAC, taxable value, CGST/SGST/IGST split, place of supply and status, and the result pairs
 * the rows with their totals.
 */
namespace RenreRa.Application.Interfaces;

public sealed record GstRegisterRow(DateOnly DocDate, string DocType, string DocNumber, string PartyName, string Gstin, string HsnSac,
    decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, string PlaceOfSupply, string SupplyType, string Status);

public sealed record GstRegisterTotals(decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal GrandTotal);

public sealed record GstRegisterResult(List<GstRegisterRow> Rows, GstRegisterTotals Totals);
