/*
 * A TCS category with a rate, threshold and validity window. CategoryCode is unique per company
 * and EffectiveFrom, so one code can have several dated rows.
 */
namespace RenreRa.Domain.Entities;

public class TcsCategory
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string CategoryCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal ThresholdAmount { get; set; }
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveUntil { get; set; }
    public bool IsActive { get; set; } = true;
}
