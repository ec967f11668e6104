/*
 * Signs users in by username or email against rows not marked deleted, counts wrong passwords
 * toward a timed lockout, records the last sign-in, and returns the presented user with a security
 * stamp. The stamp is created on first success if empty. InvalidateSessionsAsync replaces the
 * stamp. Failed and successful sign-ins and sign-outs are audited.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Password sign-in against the Users table. Each wrong password counts against the user; the
/// fifth in a row locks the account for 15 minutes. Every sign-in and sign-out is audited.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutPeriod = TimeSpan.FromMinutes(15);

    private readonly FinanceDbContext _dbContext;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUserPresenter _presenter;
    private readonly IAuditService _audit;

    public AuthenticationService(FinanceDbContext dbContext, IPasswordHasher passwordHasher, IUserPresenter presenter, IAuditService audit)
    {
        _dbContext = dbContext;
        _passwordHasher = passwordHasher;
        _presenter = presenter;
        _audit = audit;
    }

    public async Task<LoginResult> LoginAsync(string identifier, string password, string? ipAddress, CancellationToken cancellationToken = default)
    {
        // An unknown identifier throws the same message as a wrong password. Nothing is counted or
        // audited for it.
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => (u.Username == identifier || u.Email == identifier) && u.DeletedAt == null, cancellationToken)
            ?? throw new InvalidCredentialsException("The username or password is incorrect.");

        var now = DateTime.UtcNow;
        // LockedUntil is nullable, and a null value compares false here, so accounts that were
        // never locked pass. A locked account is refused before its password is checked, so tries
        // during the lockout add no failures.
        if (user.LockedUntil > now)
            throw new AccountLockedException($"The account is locked until {user.LockedUntil:yyyy-MM-dd HH:mm} UTC after too many failed sign-ins.");

        if (!_passwordHasher.Verify(user.PasswordHash, password))
        {
            // Example: four earlier failures leave the count at 4. This fifth one makes it 5,
            // which reaches MaxFailedAttempts, sets LockedUntil to now plus 15 minutes and resets
            // the count to 0, so counting starts afresh once the lock ends.
            user.FailedLoginAttempts++;
            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockedUntil = now + LockoutPeriod;
                user.FailedLoginAttempts = 0;
            }
            // Saved before throwing, so the new count outlives the failed request.
            await _dbContext.SaveChangesAsync(cancellationToken);
            await _audit.LogAsync(user.Id, "auth.login_failed", "user", user.Id, ipAddress: ipAddress, cancellationToken: cancellationToken);
            throw new InvalidCredentialsException("The username or password is incorrect.");
        }

        // This runs only after a correct password, so a non-active account keeps its failure count
        // unchanged.
        if (user.Status != UserStatus.Active)
            throw new AccountInactiveException($"The account is {user.Status.ToString().ToLowerInvariant()}.");

        user.FailedLoginAttempts = 0;
        user.LockedUntil = null;
        user.LastLoginAt = now;
        user.LastLoginIp = ipAddress;
        if (string.IsNullOrEmpty(user.SecurityStamp)) user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _dbContext.SaveChangesAsync(cancellationToken);
        await _audit.LogAsync(user.Id, "auth.login", "user", user.Id, ipAddress: ipAddress, cancellationToken: cancellationToken);

        return new LoginResult(await _presenter.PresentAsync(user, cancellationToken), user.SecurityStamp);
    }

    public Task LogoutAsync(long userId, string? ipAddress, CancellationToken cancellationToken = default) =>
        _audit.LogAsync(userId, "auth.logout", "user", userId, ipAddress: ipAddress, cancellationToken: cancellationToken);

    /// <summary>A new stamp no longer matches the one in any cookie issued before, so each of them is signed out.</summary>
    public async Task InvalidateSessionsAsync(long userId, CancellationToken cancellationToken = default)
    {
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        // An unknown user id returns without error.
        if (user is null) return;
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
