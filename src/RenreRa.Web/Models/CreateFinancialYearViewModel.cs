/*
 * Form for a new financial year. It takes a text code and start and end dates, each required and
 * rendered as a date input.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreateFinancialYearViewModel
{
    [Required(ErrorMessage = "Enter a code, e.g. 2025-26.")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the start date.")]
    [Display(Name = "Start date")]
    [DataType(DataType.Date)]
    public DateOnly StartDate { get; set; }

    [Required(ErrorMessage = "Enter the end date.")]
    [Display(Name = "End date")]
    [DataType(DataType.Date)]
    public DateOnly EndDate { get; set; }
}
