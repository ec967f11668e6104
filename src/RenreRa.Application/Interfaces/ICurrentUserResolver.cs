namespace RenreRa.Application.Interfaces;

public interface ICurrentUserResolver
{
    /// <summary>Null when the user no longer exists or may not sign in.</summary>
    Task<ResolvedUser?> ResolveAsync(long userId, CancellationToken cancellationToken = default);
}

/// <summary>What the request's current user is populated from; Permissions holds permission codes such as "company.manage".</summary>
public sealed record ResolvedUser(long Id, string? SecurityStamp, IReadOnlyCollection<string> Permissions);
