/*
 * Plain data holder for a company's account group: it can point to a parent group, carries an
 * optional nature and a P&L flag, and marks system-owned and active groups.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class AccountGroup
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long? ParentGroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public AccountNature? Nature { get; set; }
    public bool AffectsPl { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
