using RenreRa.Application.DTOs;

namespace RenreRa.Application.Interfaces;

public interface IAuthenticationService
{
    /// <summary>The identifier is a username or an email. Throws InvalidCredentials/AccountInactive/AccountLocked exceptions.</summary>
    Task<LoginResult> LoginAsync(string identifier, string password, string? ipAddress, CancellationToken cancellationToken = default);
    Task LogoutAsync(long userId, string? ipAddress, CancellationToken cancellationToken = default);
    /// <summary>Ends every session of the user, e.g. by rotating the stored security stamp.</summary>
    Task InvalidateSessionsAsync(long userId, CancellationToken cancellationToken = default);
}

/// <summary>SecurityStamp goes into the cookie and must equal the stamp ICurrentUserResolver returns later.</summary>
public sealed record LoginResult(UserDto User, string SecurityStamp);
