/*
 * A named permission grouped by module; RolePermission rows link it to roles.
 */
namespace RenreRa.Domain.Entities;

public class Permission
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
