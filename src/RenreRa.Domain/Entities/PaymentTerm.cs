/*
 * A company's payment term with a day count, stored in tbl_fin_payment_terms; the name is unique
 * per company.
 */
namespace RenreRa.Domain.Entities;

public class PaymentTerm
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public short Days { get; set; }
    public bool IsActive { get; set; } = true;
}
