/*
 * Link row between a role and a permission, with its creation time.
 */
namespace RenreRa.Domain.Entities;

public class RolePermission
{
    public long Id { get; set; }
    public long RoleId { get; set; }
    public long PermissionId { get; set; }
    public DateTime CreatedAt { get; set; }
}
