/*
 * The time zone is resolved once, when the type loads. Each authenticated request converts the
 * current UTC time to that zone before reading the session override.
 */
using Microsoft.AspNetCore.Http;
using RenreRa.Web.Services;

namespace RenreRa.Web.Middleware;

/// <summary>
/// Reads the session-pinned working date (if any) and the India-time
/// today's date, then populates the <see cref="WorkingDateContext"/>
/// for authenticated requests.
/// </summary>
public sealed class WorkingDateMiddleware
{
    private readonly RequestDelegate _next;
    private const string WorkingDateSessionKey = "WorkingDate";

    /// <summary>
    /// The Windows id is tried first and the IANA id on failure, so the lookup succeeds on hosts
    /// that know only one of the two naming schemes.
    /// </summary>
    private static readonly TimeZoneInfo IndiaTimeZone = ResolveIndiaTimeZone();

    private static TimeZoneInfo ResolveIndiaTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        }
    }

    public WorkingDateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, WorkingDateContext workingDateContext)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.UtcNow,
                IndiaTimeZone));

            DateOnly? overrideDate = null;
            var raw = context.Session.GetString(WorkingDateSessionKey);
            // Only an exact yyyy-MM-dd string is accepted; a missing key (null) or any other
            // format leaves overrideDate null.
            if (DateOnly.TryParseExact(
                    raw,
                    "yyyy-MM-dd",
                    out var stored))
            {
                overrideDate = stored;
            }

            workingDateContext.Populate(today, overrideDate);
        }

        await _next(context);
    }
}
