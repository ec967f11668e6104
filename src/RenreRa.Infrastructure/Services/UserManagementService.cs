/*
 * Manages user accounts through the EF Core context, validating any role and branch ids given
 * before it builds or changes a User entity. Every write saves first and only then calls the audit
 * service, and for deletes, password changes and some status changes it also invalidates sessions
 * through the authentication service, so a failed save stops both. Lookups by id go through one
 * helper that raises NotFoundException, and bad input raises ValidationFailedException. Listing,
 * finding, creating and updating end by passing the entity to the presenter, which builds the
 * returned UserDto.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

// Application-layer user management: list, find, create, update, delete,
// and the two password operations. Every write is audited.
public sealed class UserManagementService : IUserManagementService
{
    private readonly FinanceDbContext _dbContext;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUserPresenter _presenter;
    private readonly IAuditService _audit;
    private readonly IAuthenticationService _auth;

    public UserManagementService(
        FinanceDbContext dbContext,
        IPasswordHasher passwordHasher,
        IUserPresenter presenter,
        IAuditService audit,
        IAuthenticationService auth)
    {
        _dbContext = dbContext;
        _passwordHasher = passwordHasher;
        _presenter = presenter;
        _audit = audit;
        _auth = auth;
    }

    /// <summary>
    /// Lists every non-system user not deleted, in name order. System accounts stay hidden from the list, but
    /// FindAsync can still return them by id.
    /// </summary>
    public async Task<IReadOnlyList<UserDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The system and soft-delete filter and the name ordering run in the database query, and
        // the presenter then runs one role query per user.
        var users = await _dbContext.Users
            .Where(u => !u.IsSystem && u.DeletedAt == null)
            .OrderBy(u => u.FullName)
            .ToListAsync(cancellationToken);

        var result = new List<UserDto>(users.Count);
        foreach (var user in users)
            result.Add(await _presenter.PresentAsync(user, cancellationToken));
        return result;
    }

    public async Task<UserDto> FindAsync(long id, CancellationToken cancellationToken = default)
    {
        // Goes through the id-only lookup, so deleted and system users are returned too.
        var user = await GetOrFailAsync(id, cancellationToken);
        return await _presenter.PresentAsync(user, cancellationToken);
    }

    public async Task<UserDto> CreateAsync(CreateUserRequest request, long? actingUserId, CancellationToken cancellationToken = default)
    {
        // Role, branch and password length are checked in that order, and the first failure is the
        // only error reported.
        await AssertRoleExistsAsync(request.RoleId, cancellationToken);
        await AssertBranchExistsAsync(request.BranchId, cancellationToken);

        // Length counts UTF-16 chars, so "abc12345" passes and "abc1234" fails.
        if (request.Password.Length < 8)
            throw new ValidationFailedException(new Dictionary<string, string> { ["password"] = "Password must be at least 8 characters" });

        // A null Status gives default(UserStatus), and a name that matches no member makes
        // Enum.Parse throw ArgumentException rather than a validation error.
        var status = ParseStatus(request.Status).GetValueOrDefault();

        // Id is not set here and is assigned when the insert is saved.
        var user = new User
        {
            Uuid = Guid.NewGuid().ToString(),
            Username = request.Username,
            Email = request.Email,
            FullName = request.FullName,
            PasswordHash = _passwordHasher.Hash(request.Password),
            RoleId = request.RoleId,
            BranchId = request.BranchId,
            Status = status,
            CreatedBy = actingUserId,
            UpdatedBy = actingUserId,
        };

        _dbContext.Users.Add(user);
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Any DbUpdateException from this save is reported as a duplicate username or email.
            throw new ValidationFailedException("A user with this username or email already exists.");
        }

        // Logged after the save because user.Id only holds the generated key once the insert has
        // run.
        await _audit.LogAsync(actingUserId, "user.created", "user", user.Id,
            newValues: new { user.Username, user.Email, user.FullName, user.RoleId, user.Status }, cancellationToken: cancellationToken);

        return await _presenter.PresentAsync(user, cancellationToken);
    }

    public async Task<UserDto> UpdateAsync(long id, UpdateUserRequest request, long? actingUserId, CancellationToken cancellationToken = default)
    {
        var user = await GetOrFailAsync(id, cancellationToken);

        // Role and branch are only checked when the request supplies them.
        if (request.RoleId is { } roleId)
            await AssertRoleExistsAsync(roleId, cancellationToken);
        if (request.BranchId is not null)
            await AssertBranchExistsAsync(request.BranchId, cancellationToken);

        // These values are captured before any field changes so the audit record can show the old
        // values beside the new ones.
        var before = new { user.Username, user.Email, user.FullName, user.RoleId, user.Status };
        var previousStatus = user.Status;

        // A null request field means no change, so this path cannot clear BranchId or any other
        // field.
        if (request.Username is not null) user.Username = request.Username;
        if (request.Email is not null) user.Email = request.Email;
        if (request.FullName is not null) user.FullName = request.FullName;
        if (request.RoleId is { } newRole) user.RoleId = newRole;
        if (request.BranchId is not null) user.BranchId = request.BranchId;
        if (ParseStatus(request.Status) is { } newStatus) user.Status = newStatus;
        user.UpdatedBy = actingUserId;

        // Sessions are only invalidated on a move from Active to another status; a change between
        // two non-active statuses, or back to Active, leaves sessions alone.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // A user suspended or deactivated must lose any active session immediately.
        if (previousStatus == UserStatus.Active && user.Status != UserStatus.Active)
            await _auth.InvalidateSessionsAsync(id, cancellationToken);

        await _audit.LogAsync(actingUserId, "user.updated", "user", id,
            oldValues: before,
            newValues: new { user.Username, user.Email, user.FullName, user.RoleId, user.Status }, cancellationToken: cancellationToken);

        return await _presenter.PresentAsync(user, cancellationToken);
    }

    public async Task DeleteAsync(long id, long? actingUserId, CancellationToken cancellationToken = default)
    {
        var user = await GetOrFailAsync(id, cancellationToken);
        // The lookup runs first, so an unknown id gives NotFoundException even when it is the
        // caller's own id, and a null actingUserId never matches.
        if (id == actingUserId)
            throw new ForbiddenException("You cannot delete your own account.");
        if (user.IsSystem)
            throw new ForbiddenException("This account is protected and cannot be deleted.");

        // The row is kept and only marked deleted, so ListAsync hides it while FindAsync still
        // finds it.
        user.DeletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Sessions are dropped after the save, so they stay open if the save fails.
        await _auth.InvalidateSessionsAsync(id, cancellationToken);
        await _audit.LogAsync(actingUserId, "user.deleted", "user", id,
            newValues: null, cancellationToken: cancellationToken);
    }

    public async Task ResetPasswordAsync(long id, string newPassword, long? actingUserId, CancellationToken cancellationToken = default)
    {
        // The length check comes before the lookup, so a short password is rejected even for an
        // unknown id.
        if (newPassword.Length < 8)
            throw new ValidationFailedException(new Dictionary<string, string> { ["password"] = "Password must be at least 8 characters" });

        var user = await GetOrFailAsync(id, cancellationToken);
        user.PasswordHash = _passwordHasher.Hash(newPassword);
        // The reset forces a password change at next login and clears the failed-attempt count and
        // lockout, so a locked account can sign in again with the new password.
        user.MustChangePassword = true;
        user.FailedLoginAttempts = 0;
        user.LockedUntil = null;
        user.UpdatedBy = actingUserId;

        await _dbContext.SaveChangesAsync(cancellationToken);
        await _auth.InvalidateSessionsAsync(id, cancellationToken);
        await _audit.LogAsync(actingUserId, "user.password_reset", "user", id, cancellationToken: cancellationToken);
    }

    public async Task ChangeOwnPasswordAsync(long userId, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        var user = await GetOrFailAsync(userId, cancellationToken);

        // The current password is verified before the new one's length, so a wrong current
        // password is reported even when the new one is also too short.
        if (!_passwordHasher.Verify(user.PasswordHash, currentPassword))
            throw new ValidationFailedException("The given data was invalid",
                new Dictionary<string, string> { ["currentPassword"] = "Current password is incorrect" });

        if (newPassword.Length < 8)
            throw new ValidationFailedException(new Dictionary<string, string> { ["password"] = "Password must be at least 8 characters" });

        user.PasswordHash = _passwordHasher.Hash(newPassword);
        // Clears the flag that ResetPasswordAsync sets, ending the forced-change state.
        user.MustChangePassword = false;
        await _dbContext.SaveChangesAsync(cancellationToken);
        await _auth.InvalidateSessionsAsync(userId, cancellationToken);
        await _audit.LogAsync(userId, "user.password_changed", "user", userId, cancellationToken: cancellationToken);
    }

    private async Task<User> GetOrFailAsync(long id, CancellationToken cancellationToken)
    {
        // The lookup filters on id only, with no check of IsSystem or DeletedAt.
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == id, cancellationToken);
        if (user is null)
            throw new NotFoundException(nameof(User), id);
        return user;
    }

    private async Task AssertRoleExistsAsync(long roleId, CancellationToken cancellationToken)
    {
        if (!await _dbContext.Roles.AnyAsync(r => r.Id == roleId, cancellationToken))
            throw new ValidationFailedException(new Dictionary<string, string> { ["role_id"] = "Selected role does not exist" });
    }

    private async Task AssertBranchExistsAsync(long? branchId, CancellationToken cancellationToken)
    {
        // A null branch is valid and means the user has no branch.
        if (branchId is null)
            return;
        if (!await _dbContext.Branches.AnyAsync(b => b.Id == branchId, cancellationToken))
            throw new ValidationFailedException(new Dictionary<string, string> { ["branch_id"] = "Selected branch does not exist" });
    }

    /// <summary>
    /// Matching ignores case, so "active" and "ACTIVE" give the same member, and a null input gives
    /// null so UpdateAsync can leave Status unchanged.
    /// </summary>
    private static UserStatus? ParseStatus(string? status) =>
        status is null ? null : Enum.Parse<UserStatus>(status, ignoreCase: true);
}
