/*
 * A company's voucher type with code, name, numbering prefix and width; NumberWidth maps to int
 * unsigned.
 */
namespace RenreRa.Domain.Entities;

public class VoucherType
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public int NumberWidth { get; set; }
    public bool IsActive { get; set; } = true;
}
