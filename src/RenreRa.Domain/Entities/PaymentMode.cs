/*
 * A company's payment mode; the name is unique per company.
 */
namespace RenreRa.Domain.Entities;

public class PaymentMode
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool RequiresChequeDetails { get; set; }
    public bool IsActive { get; set; } = true;
}
