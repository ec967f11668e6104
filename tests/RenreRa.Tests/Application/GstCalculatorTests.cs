/*
 * Checks how invoice lines become GST totals: the tax split depends on whether the company and the
 * party share a state code, the applied rates are copied onto each line, each line is rounded to
 * paise and the grand total to whole rupees.
 */
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using Xunit;

namespace RenreRa.Tests.Application;

public class GstCalculatorTests
{
    /// <summary>
    /// Rate rows are built in memory; the Id is what each computed line reports as its GstRateId.
    /// </summary>
    private static readonly GstRate Gst18 = new() { Id = 18, CgstRate = 9, SgstRate = 9, IgstRate = 18 };
    private static readonly GstRate Gst5 = new() { Id = 5, CgstRate = 2.5m, SgstRate = 2.5m, IgstRate = 5 };

    // 999 at 18%: 89.91 + 89.91 within a state or 179.82 across states; 1178.82 rounds to 1179.00.
    [Theory]
    [InlineData("27", "27", false, 89.91, 89.91, 0)]
    [InlineData("27", "29", true, 0, 0, 179.82)]
    [InlineData("27", null, false, 89.91, 89.91, 0)]
    public void Splits_cgst_sgst_within_a_state_and_igst_across_states(string company, string? party, bool interstate, decimal cgst, decimal sgst, decimal igst)
    {
        // A null party state counts as within the company's state, so the third case splits the
        // tax like the first.
        var totals = GstCalculator.ComputeInvoiceTotals([new GstLineInput(1, 1, 999m, 0m, Gst18)], company, party);

        Assert.Equal(interstate, totals.Interstate);
        Assert.Equal((cgst, sgst, igst), (totals.CgstTotal, totals.SgstTotal, totals.IgstTotal));
        Assert.Equal(interstate ? (0m, 0m, 18m) : (9m, 9m, 0m), (totals.Items[0].CgstRate, totals.Items[0].SgstRate, totals.Items[0].IgstRate));
        Assert.Equal(18, totals.Items[0].GstRateId);
        Assert.Equal(0.18m, totals.RoundOff);
        Assert.Equal(1179.00m, totals.GrandTotal);
    }

    [Fact]
    public void Rounds_each_line_to_paise_and_the_grand_total_to_whole_rupees()
    {
        // Line 1: 2 x 10.125 = 20.25 less 0.20 = 20.05; 2.5% of it is 0.50125, so 0.50 each. Line 2 has no GST.
        var totals = GstCalculator.ComputeInvoiceTotals(
            [new GstLineInput(1, 2, 10.125m, 0.20m, Gst5), new GstLineInput(2, 1, 50m, 0m, null)], "27", "27");

        // LineTotal is the taxable amount plus its tax: 20.05 + 0.50 + 0.50 = 21.05, while the
        // untaxed line stays at 50.
        Assert.Equal([21.05m, 50m], totals.Items.Select(i => i.LineTotal));
        Assert.Equal((0.50m, 0.50m), (totals.Items[0].CgstAmount, totals.Items[0].SgstAmount));
        Assert.Null(totals.Items[1].GstRateId);
        Assert.Equal((70.25m, 0.20m, 70.05m), (totals.Subtotal, totals.DiscountTotal, totals.TaxableTotal));
        // The tax adds 1.00 to the taxable 70.05, giving 71.05. Rounding that to 71 leaves a
        // round-off of -0.05, and the last assertion ties the grand total to exactly that sum.
        Assert.Equal((-0.05m, 71m), (totals.RoundOff, totals.GrandTotal));
        Assert.Equal(totals.GrandTotal, totals.TaxableTotal + totals.CgstTotal + totals.SgstTotal + totals.IgstTotal + totals.RoundOff);
    }
}
