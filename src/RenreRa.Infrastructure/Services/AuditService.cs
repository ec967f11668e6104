/*
 * Records one audit entry per call, with old and new values stored as JSON and a UTC timestamp,
 * and saves it through the injected database context; a failed save is logged rather than thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class AuditService : IAuditService
{
    private readonly FinanceDbContext _dbContext;
    private readonly ILogger<AuditService> _logger;

    public AuditService(FinanceDbContext dbContext, ILogger<AuditService> logger)
    {
        _dbContext = dbContext;
        _logger    = logger;
    }

    public async Task LogAsync(
        long? userId,
        string action,
        string entityType,
        long? entityId    = null,
        object? oldValues = null,
        object? newValues = null,
        string? reason    = null,
        string? ipAddress = null,
        string? userAgent = null,
        long? companyId   = null,
        CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation, is caught and only logged, so a failed audit
        // write never reaches the caller.
        try
        {
            // Null old or new values stay null rather than becoming the JSON text "null"; other
            // objects use default serializer options.
            var log = new AuditLog
            {
                CompanyId  = companyId,
                UserId     = userId,
                Action     = action,
                EntityType = entityType,
                EntityId   = entityId,
                OldData    = oldValues == null ? null : JsonSerializer.Serialize(oldValues),
                NewData    = newValues == null ? null : JsonSerializer.Serialize(newValues),
                Reason     = reason,
                IpAddress  = ipAddress,
                UserAgent  = userAgent,
                CreatedAt  = DateTime.UtcNow,
            };

            _dbContext.AuditLogs.Add(log);
            // The entry reaches the database only when this save completes.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write audit log entry for action {Action}", action);
        }
    }
}
