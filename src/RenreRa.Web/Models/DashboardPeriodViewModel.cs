/*
 * Dashboard period bounds and the selected preset name, which starts as "this-month".
 */
namespace RenreRa.Web.Models;

public sealed class DashboardPeriodViewModel
{
    public DateOnly FromDate { get; init; }
    public DateOnly ToDate { get; init; }

    public string Preset { get; init; } = "this-month";
}
