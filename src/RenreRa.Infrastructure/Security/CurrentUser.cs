using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Security;

/// <summary>
/// The signed-in user of one request, filled by CurrentUserMiddleware; anonymous until then.
/// </summary>
public sealed class CurrentUser : ICurrentUser
{
    private IReadOnlyCollection<string> _permissions = [];

    public long? UserId { get; private set; }

    public void Populate(ResolvedUser resolved)
    {
        UserId = resolved.Id;
        _permissions = resolved.Permissions;
    }

    public bool HasPermission(string permission) => _permissions.Contains(permission);
}

/// <summary>
/// Loads a user that may still sign in (not deleted, active) with its stamp and its role's permission codes.
/// </summary>
public sealed class CurrentUserResolver : ICurrentUserResolver
{
    private readonly FinanceDbContext _dbContext;

    public CurrentUserResolver(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResolvedUser?> ResolveAsync(long userId, CancellationToken cancellationToken = default)
    {
        var user = await _dbContext.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId && u.DeletedAt == null && u.Status == UserStatus.Active, cancellationToken);
        if (user is null) return null;

        var permissions = await _dbContext.RolePermissions
            .Where(rp => rp.RoleId == user.RoleId)
            .Join(_dbContext.Permissions, rp => rp.PermissionId, p => p.Id, (rp, p) => p.Name)
            .ToListAsync(cancellationToken);
        return new ResolvedUser(user.Id, user.SecurityStamp, permissions);
    }
}
