/*
 * A company's named GST rate set with CGST, SGST, IGST and cess percentages and an optional start
 * date. Name is unique per company, and the naming pass in FinanceDbContext maps the four rates to
 * decimal(5,2) unless they are configured otherwise.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>Rates are percentages, e.g. CGST 9 + SGST 9 or IGST 18.</summary>
public class GstRate
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public TaxCategory TaxCategory { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    public DateOnly? EffectiveFrom { get; set; }
    public bool IsActive { get; set; } = true;
}
