namespace RenreRa.Web.Models;

/// <summary>
/// Shared "filter by date range" form for the read-only statements.
/// </summary>
public sealed class DateRangeAnalyticsFilterViewModel
{
    /// <summary>
    /// Either bound may be null, leaving that end of the range open.
    /// </summary>
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}
