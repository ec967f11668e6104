/*
 * Audit trail row recording an action on an entity type and optional entity id, with the acting
 * user and company when known, an optional reason, client IP and user agent, and the creation
 * time.
 */
namespace RenreRa.Domain.Entities;

/// <summary>OldData and NewData hold JSON snapshots of the entity.</summary>
public class AuditLog
{
    public long Id { get; set; }
    public long? CompanyId { get; set; }
    public long? UserId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public long? EntityId { get; set; }
    public string? OldData { get; set; }
    public string? NewData { get; set; }
    public string? Reason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime CreatedAt { get; set; }
}
