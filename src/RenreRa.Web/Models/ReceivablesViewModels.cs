namespace RenreRa.Web.Models;

/// <summary>Filter for the outstanding list, optionally narrowed to one party.</summary>
public sealed class OutstandingListFilterViewModel
{
    /// <summary>
    /// Null lists outstanding for all parties rather than one.
    /// </summary>
    public long? PartyId { get; init; }
}

/// <summary>
/// All three values are nullable, so the filter binds even before a party or dates are chosen.
/// </summary>
public sealed class PartyStatementFilterViewModel
{
    public long? PartyId { get; init; }
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}
