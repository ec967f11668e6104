/*
 * A company's cost centre, optionally under a parent; names are unique per company.
 */
namespace RenreRa.Domain.Entities;

public class CostCentre
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long? ParentCostCentreId { get; set; }
    public bool IsActive { get; set; } = true;
}
