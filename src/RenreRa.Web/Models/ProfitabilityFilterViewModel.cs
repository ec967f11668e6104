using RenreRa.Application.DTOs.Analytics;

namespace RenreRa.Web.Models;

/// <summary>
/// Backs the Profitability page's filter: a group-by plus a date range.
/// </summary>
public sealed class ProfitabilityFilterViewModel
{
    /// <summary>
    /// Not nullable, so an unbound group-by falls back to the enum's default value.
    /// </summary>
    public ProfitabilityGroupBy GroupBy { get; init; }

    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}
