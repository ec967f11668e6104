/*
 * A login account holding the password hash, security stamp, role, optional branch, status,
 * lockout counters and audit stamps. Username and Email are each unique across all users, not per
 * company.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>Soft-deleted by setting DeletedAt.</summary>
public class User
{
    public long Id { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string SecurityStamp { get; set; } = string.Empty;
    public long RoleId { get; set; }
    /// <summary>
    /// Foreign key to Branch with Restrict, so a branch still assigned to users cannot be deleted.
    /// </summary>
    public long? BranchId { get; set; }
    public UserStatus Status { get; set; }
    public bool IsSystem { get; set; }
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// An int, so the naming pass stores it as int unsigned.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public string? LastLoginIp { get; set; }
    public long? CreatedBy { get; set; }
    public long? UpdatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
