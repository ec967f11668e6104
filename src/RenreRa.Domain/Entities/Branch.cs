/*
 * A company's branch; FinanceDbContext puts a unique index on company and Code, so codes never
 * repeat within a company.
 */
namespace RenreRa.Domain.Entities;

public class Branch
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
