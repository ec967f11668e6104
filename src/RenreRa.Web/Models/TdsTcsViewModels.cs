/*
 * Binding models for creating a TDS section and a TCS category, each with a rate, a threshold
 * amount and an effective date window.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreateTdsSectionViewModel
{
    [Required(ErrorMessage = "Enter a section code.")]
    [Display(Name = "Section code")]
    public string SectionCode { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the nature of payment.")]
    [Display(Name = "Nature of payment")]
    public string NatureOfPayment { get; set; } = string.Empty;

    /// <summary>
    /// Accepts 0.01 through 100 inclusive, so a zero rate is rejected.
    /// </summary>
    [Range(0.01, 100, ErrorMessage = "Rate must be between 0 and 100.")]
    public decimal Rate { get; set; }

    [Display(Name = "Threshold amount")]
    public decimal ThresholdAmount { get; set; }

    [Display(Name = "Deductee type")]
    public string? DeducteeType { get; set; }

    /// <summary>
    /// Defaults to the server's local date at the moment the model is constructed, so a fresh form
    /// shows today.
    /// </summary>
    [Required(ErrorMessage = "Enter the effective-from date.")]
    [Display(Name = "Effective from")]
    [DataType(DataType.Date)]
    public DateOnly EffectiveFrom { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Null leaves the window open-ended.
    /// </summary>
    [Display(Name = "Effective until")]
    [DataType(DataType.Date)]
    public DateOnly? EffectiveUntil { get; set; }
}

public sealed class CreateTcsCategoryViewModel
{
    [Required(ErrorMessage = "Enter a category code.")]
    [Display(Name = "Category code")]
    public string CategoryCode { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a description.")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Same 0.01 to 100 bound as the TDS rate.
    /// </summary>
    [Range(0.01, 100, ErrorMessage = "Rate must be between 0 and 100.")]
    public decimal Rate { get; set; }

    [Display(Name = "Threshold amount")]
    public decimal ThresholdAmount { get; set; }

    /// <summary>
    /// As with TDS, defaults to today's local date when the model is created.
    /// </summary>
    [Required(ErrorMessage = "Enter the effective-from date.")]
    [Display(Name = "Effective from")]
    [DataType(DataType.Date)]
    public DateOnly EffectiveFrom { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Display(Name = "Effective until")]
    [DataType(DataType.Date)]
    public DateOnly? EffectiveUntil { get; set; }
}
