/*
 * A company's unit of measure; ShortName is unique per company, and DecimalPlaces is a byte.
 */
namespace RenreRa.Domain.Entities;

public class Unit
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public byte DecimalPlaces { get; set; }
    public bool IsActive { get; set; } = true;
}
