/*
 * Reads roles for display without tracking them. To each role it attaches the sorted names of its
 * permissions, found through the role-permission join table. ListAsync orders roles by name, and
 * FindAsync throws NotFoundException for an unknown id.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class RoleManagementService : IRoleManagementService
{
    private readonly FinanceDbContext _dbContext;

    public RoleManagementService(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<RoleDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        var roles = await _dbContext.Roles.AsNoTracking().OrderBy(r => r.Name).ToListAsync(cancellationToken);
        var result = new List<RoleDto>(roles.Count);
        // This issues one permissions query per role, awaited in turn because a DbContext runs one
        // operation at a time.
        foreach (var role in roles)
            result.Add(await ToDtoAsync(role, cancellationToken));
        return result;
    }

    public async Task<RoleDto> FindAsync(long id, CancellationToken cancellationToken = default)
    {
        var role = await _dbContext.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(Role), id);
        return await ToDtoAsync(role, cancellationToken);
    }

    private async Task<RoleDto> ToDtoAsync(Role role, CancellationToken cancellationToken) => new()
    {
        Id = role.Id,
        Name = role.Name,
        Slug = role.Slug,
        Description = role.Description,
        IsSystem = role.IsSystem,
        CreatedAt = role.CreatedAt,
        UpdatedAt = role.UpdatedAt,
        Permissions = await _dbContext.RolePermissions
            .Where(rp => rp.RoleId == role.Id)
            .Join(_dbContext.Permissions, rp => rp.PermissionId, p => p.Id, (rp, p) => p.Name)
            .OrderBy(name => name)
            .ToListAsync(cancellationToken),
    };
}
