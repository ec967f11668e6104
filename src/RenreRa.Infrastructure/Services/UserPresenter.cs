/*
 * Turns a User entity into the UserDto returned by the user service, copying the user's fields
 * directly and loading the role with a separate query. Role is null in the result when no role row
 * matches RoleId, and Status is sent as the lower-case enum name.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

// Infrastructure-layer user projection. The presenter is the single place that turns a User
// entity into the API dto, so the DTO shape is defined in exactly one spot (Information Expert).
public sealed class UserPresenter : IUserPresenter
{
    private readonly FinanceDbContext _dbContext;

    public UserPresenter(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserDto> PresentAsync(User user, CancellationToken cancellationToken = default)
    {
        // AsNoTracking keeps this role read out of the context's change tracking, and each call
        // makes one query.
        var role = await _dbContext.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == user.RoleId, cancellationToken);

        return new UserDto
        {
            Id = user.Id,
            Uuid = user.Uuid,
            Username = user.Username,
            Email = user.Email,
            FullName = user.FullName,
            Role = role is null ? null : new RoleDto
            {
                Id = role.Id,
                Name = role.Name,
                Slug = role.Slug,
                Description = role.Description,
                IsSystem = role.IsSystem,
                CreatedAt = role.CreatedAt,
                UpdatedAt = role.UpdatedAt,
            },
            Status = user.Status.ToString().ToLowerInvariant(),
            MustChangePassword = user.MustChangePassword,
            FailedLoginAttempts = user.FailedLoginAttempts,
            LockedUntil = user.LockedUntil,
            LastLoginAt = user.LastLoginAt,
            LastLoginIp = user.LastLoginIp,
            CreatedAt = user.CreatedAt,
            UpdatedAt = user.UpdatedAt,
            BranchId = user.BranchId,
        };
    }
}
