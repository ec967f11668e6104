/*
 * Holds everything the dashboard page renders: current user, trial balance, draft and posted
 * counts, MIS figures, the chosen period and recent vouchers.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Interfaces;

namespace RenreRa.Web.Models;

public sealed class DashboardViewModel
{
    public required ICurrentUser CurrentUser { get; init; }
    /// <summary>
    /// The null! defaults mean the model's builder must set these. Only CurrentUser is enforced by
    /// required.
    /// </summary>
    public TrialBalanceDto TrialBalance { get; init; } = null!;
    public int DraftCount { get; init; }
    public int PostedCount { get; init; }
    public RenreRa.Application.DTOs.Analytics.MisDashboardDto Mis { get; init; } = null!;
    public DateOnly PeriodFrom { get; init; }
    public DateOnly PeriodTo { get; init; }
    public string PeriodPreset { get; init; } = "this-month";
    public IReadOnlyList<VoucherListItemDto> RecentVouchers { get; init; } = Array.Empty<VoucherListItemDto>();
}
