/*
 * A product brand per company; Name is unique within a company, while Code is optional.
 */
namespace RenreRa.Domain.Entities;

public class Brand
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
