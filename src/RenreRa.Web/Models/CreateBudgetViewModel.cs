/*
 * Form for a new budget aimed at either a ledger or an account group, with the choice held in
 * TargetType. It takes an optional cost centre, an alert threshold, a blocking flag and amounts
 * per month.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreateBudgetViewModel
{
    [Required(ErrorMessage = "Enter a budget name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starts as "ledger", so LedgerId is the target unless the form changes it.
    /// </summary>
    [Display(Name = "Target type")]
    public string TargetType { get; set; } = "ledger";

    [Display(Name = "Ledger")]
    public long? LedgerId { get; set; }

    [Display(Name = "Account Group")]
    public long? AccountGroupId { get; set; }

    [Display(Name = "Cost centre")]
    public long? CostCentreId { get; set; }

    [Display(Name = "Alert threshold %")]
    public decimal? AlertThresholdPct { get; set; }

    [Display(Name = "Block transactions over budget")]
    public bool BlockOverBudget { get; set; }

    /// <summary>
    /// One entry per month, each with a display label and an optional amount. The list starts empty
    /// rather than null.
    /// </summary>
    public List<MonthlyAmountViewModel> MonthlyAmounts { get; set; } = new();
}

public sealed class MonthlyAmountViewModel
{
    /// <summary>e.g. "April 2025".</summary>
    public string Label { get; set; } = string.Empty;

    public decimal? Amount { get; set; }
}
