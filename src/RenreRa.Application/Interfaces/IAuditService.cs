/*
 * Contract for writing one audit entry: only the user id, action and entity type must be passed,
 * old and new values are untyped objects, and the rest is optional context.
 */
namespace RenreRa.Application.Interfaces;

public interface IAuditService
{
    Task LogAsync(long? userId, string action, string entityType, long? entityId = null, object? oldValues = null, object? newValues = null, string? reason = null, string? ipAddress = null, string? userAgent = null, long? companyId = null, CancellationToken cancellationToken = default);
}
