using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>A TDS section, effective from EffectiveFrom to EffectiveUntil (both inclusive; null = open-ended).</summary>
public class TdsSection
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string SectionCode { get; set; } = string.Empty;
    public string NatureOfPayment { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal ThresholdAmount { get; set; }
    /// <summary>Null means the section applies to every deductee type.</summary>
    public TdsDeducteeType? DeducteeType { get; set; }
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveUntil { get; set; }
    public bool IsActive { get; set; } = true;
}
