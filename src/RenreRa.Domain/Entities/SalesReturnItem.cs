/*
 * Holds quantity, unit, rate, discount, taxable value, and split GST rates and amounts for a line
 * of a sales return. ReturnId ties it to its return and LineNo numbers it.
 */
namespace RenreRa.Domain.Entities;

/// <summary>One line of a sales return.</summary>
public class SalesReturnItem
{
    public long Id { get; set; }
    public long ReturnId { get; set; }
    public int LineNo { get; set; }
    public long ItemId { get; set; }
    /// <summary>
    /// LineNo is an int and so maps to int unsigned, while HsnSac stays an unindexed string with no
    /// length set here.
    /// </summary>
    public string? HsnSac { get; set; }
    public decimal Qty { get; set; }
    public long UnitId { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxableValue { get; set; }
    public long? GstRateId { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal LineTotal { get; set; }
}
