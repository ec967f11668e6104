using RenreRa.Domain.Entities;

namespace RenreRa.Application.Services;

/// <summary>One priced line; a null GstRate means the line carries no tax.</summary>
public sealed record GstLineInput(long ItemId, decimal Qty, decimal Rate, decimal DiscountAmount, GstRate? GstRate);

public sealed record GstLineResult(long ItemId, decimal Qty, decimal Rate, decimal DiscountAmount, decimal TaxableValue, long? GstRateId,
    decimal CgstRate, decimal SgstRate, decimal IgstRate, decimal CgstAmount, decimal SgstAmount, decimal IgstAmount, decimal LineTotal);

/// <summary>Items[i] belongs to lines[i]. GrandTotal = TaxableTotal + the three taxes + RoundOff, in whole rupees.</summary>
public sealed record InvoiceTotals(bool Interstate, IReadOnlyList<GstLineResult> Items, decimal Subtotal, decimal DiscountTotal, decimal TaxableTotal,
    decimal CgstTotal, decimal SgstTotal, decimal IgstTotal, decimal RoundOff, decimal GrandTotal);

public static class GstCalculator
{
    /// <summary>
    /// Different company and party states give IGST at the full rate; the same state, or an
    /// unknown party state, gives CGST plus SGST at the rate's two halves. Every amount is rounded
    /// to paise per line, and the totals are sums of the rounded line amounts.
    /// </summary>
    public static InvoiceTotals ComputeInvoiceTotals(IReadOnlyList<GstLineInput> lines, string? companyStateCode, string? customerStateCode)
    {
        var interstate = !string.IsNullOrWhiteSpace(companyStateCode) && !string.IsNullOrWhiteSpace(customerStateCode)
            && !string.Equals(companyStateCode.Trim(), customerStateCode.Trim(), StringComparison.OrdinalIgnoreCase);
        var items = new List<GstLineResult>(lines.Count);
        decimal subtotal = 0m, discount = 0m;
        foreach (var l in lines)
        {
            var gross = Money(l.Qty * l.Rate);
            var taxable = Money(gross - l.DiscountAmount);
            var cgstRate = interstate ? 0m : l.GstRate?.CgstRate ?? 0m;
            var sgstRate = interstate ? 0m : l.GstRate?.SgstRate ?? 0m;
            var igstRate = interstate ? l.GstRate?.IgstRate ?? 0m : 0m;
            var cgst = Money(taxable * cgstRate / 100m);
            var sgst = Money(taxable * sgstRate / 100m);
            var igst = Money(taxable * igstRate / 100m);
            items.Add(new GstLineResult(l.ItemId, l.Qty, l.Rate, l.DiscountAmount, taxable, l.GstRate?.Id,
                cgstRate, sgstRate, igstRate, cgst, sgst, igst, taxable + cgst + sgst + igst));
            subtotal += gross;
            discount += l.DiscountAmount;
        }
        var taxableTotal = items.Sum(i => i.TaxableValue);
        var cgstTotal = items.Sum(i => i.CgstAmount);
        var sgstTotal = items.Sum(i => i.SgstAmount);
        var igstTotal = items.Sum(i => i.IgstAmount);
        var exact = taxableTotal + cgstTotal + sgstTotal + igstTotal;
        var grandTotal = Math.Round(exact, 0, MidpointRounding.AwayFromZero);
        return new InvoiceTotals(interstate, items, subtotal, discount, taxableTotal, cgstTotal, sgstTotal, igstTotal, grandTotal - exact, grandTotal);
    }

    private static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
