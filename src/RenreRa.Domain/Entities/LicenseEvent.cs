/*
 * Logs one typed event against a License row, with optional detail text and a UTC timestamp set on
 * creation.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class LicenseEvent
{
    public long Id { get; set; }
    public long LicenseId { get; set; }
    public LicenseEventType EventType { get; set; }
    public string? Detail { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
