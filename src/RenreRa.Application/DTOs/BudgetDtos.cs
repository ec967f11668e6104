/*
 * Records for creating budgets and reporting budget against actual figures. A create request can
 * point at a ledger, an account group or a cost centre, each optional, and lists monthly amounts
 * as labelled lines. The report row carries nullable variance and utilization percentages and an
 * optional BudgetAlertLevel.
 */
namespace RenreRa.Application.DTOs.Budgets;

/// <summary>
/// Alert on the report row is nullable, so having no alert is shown as null rather than as a third
/// member.
/// </summary>
public enum BudgetAlertLevel
{
    Warning,
    Exceeded
}

public sealed record BudgetLineInput(string Label, decimal Amount);

public sealed record CreateBudgetRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    public long? LedgerId { get; init; }
    public long? AccountGroupId { get; init; }
    public long? CostCentreId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Null means no alert threshold is set.
    /// </summary>
    public decimal? AlertThresholdPct { get; init; }
    public bool BlockOverBudget { get; init; }
    /// <summary>
    /// Each entry pairs a free-text Label with an Amount. The list starts empty rather than null.
    /// </summary>
    public List<BudgetLineInput> MonthlyAmounts { get; init; } = new();
}

public sealed record BudgetDto(long Id, string Name, long? LedgerId, string? LedgerName, long? AccountGroupId, string? AccountGroupName, long? CostCentreId, string? CostCentreName, long? BranchId, string? BranchName, decimal? AlertThresholdPct, bool BlockOverBudget);

/// <summary>
/// ActualAmount and ActualSigned are separate fields beside BudgetAmount. VariancePct and
/// UtilizationPct are nullable, so either can be absent for a row.
/// </summary>
public sealed record BudgetVsActualRowDto(long Id, string Name, string Dimension, string? CostCentreName, string? BranchName, decimal BudgetAmount, decimal ActualAmount, decimal ActualSigned, decimal? VariancePct, decimal? UtilizationPct, BudgetAlertLevel? Alert, bool BlockOverBudget);
