/*
 * A stock location of a company, optionally tied to a branch; Code is unique within a company.
 */
namespace RenreRa.Domain.Entities;

public class Godown
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long? BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
