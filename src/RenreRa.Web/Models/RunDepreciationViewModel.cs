/*
 * Form model for the period over which depreciation is run, given as a start date and an end date.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Period dates for running depreciation.
/// </summary>
public sealed class RunDepreciationViewModel
{
    /// <summary>
    /// Neither date has a default, so a date that is not posted stays at DateOnly.MinValue.
    /// </summary>
    [Required(ErrorMessage = "Enter the period start.")]
    [Display(Name = "Period start")]
    [DataType(DataType.Date)]
    public DateOnly PeriodStart { get; set; }

    [Required(ErrorMessage = "Enter the period end.")]
    [Display(Name = "Period end")]
    [DataType(DataType.Date)]
    public DateOnly PeriodEnd { get; set; }
}
