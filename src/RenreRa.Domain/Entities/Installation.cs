/*
 * Identifies an installation by Guid, with an optional device Guid and a UTC creation time.
 */
namespace RenreRa.Domain.Entities;

public class Installation
{
    public Guid Id { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
