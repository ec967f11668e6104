/*
 * Shapes for users and roles. A role lists its permissions as strings. A user view embeds its role
 * and reports status, lockout and last-login details. Create takes a password, a role id and an
 * optional status name. Update uses nullable members so a caller sends only what it changes.
 */
namespace RenreRa.Application.DTOs;

public sealed record RoleDto
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool IsSystem { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    /// <summary>
    /// Defaults to an empty collection, never null.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; init; } = [];
}

public sealed record UserDto
{
    public long Id { get; init; }
    /// <summary>
    /// Uuid is a string next to the numeric Id.
    /// </summary>
    public string Uuid { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    /// <summary>Null when the user's role row is missing.</summary>
    public RoleDto? Role { get; init; }
    /// <summary>Lower-case UserStatus name.</summary>
    public string Status { get; init; } = string.Empty;
    public bool MustChangePassword { get; init; }
    /// <summary>
    /// Beside LockedUntil and FailedLoginAttempts, these members give the lockout state as the user
    /// view reports it.
    /// </summary>
    public int FailedLoginAttempts { get; init; }
    public DateTime? LockedUntil { get; init; }
    public DateTime? LastLoginAt { get; init; }
    public string? LastLoginIp { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public long? BranchId { get; init; }
}

public sealed record CreateUserRequest
{
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    /// <summary>
    /// Non-nullable, so an omitted RoleId is 0.
    /// </summary>
    public long RoleId { get; init; }
    public long? BranchId { get; init; }
    /// <summary>UserStatus name; null or unknown falls back to the default status.</summary>
    public string? Status { get; init; }
}

/// <summary>A null member leaves that field unchanged.</summary>
public sealed record UpdateUserRequest
{
    public string? Username { get; init; }
    public string? Email { get; init; }
    public string? FullName { get; init; }
    public long? RoleId { get; init; }
    /// <summary>
    /// Since null means unchanged, this shape cannot express clearing a user's branch back to none.
    /// </summary>
    public long? BranchId { get; init; }
    public string? Status { get; init; }
}
