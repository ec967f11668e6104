using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Capitalization of a fixed asset from a purchase invoice: the
/// user-chosen value and date.
/// </summary>
public sealed class CapitalizeAssetViewModel
{
    /// <summary>
    /// Nullable so the user may leave it blank.
    /// </summary>
    [Display(Name = "Capitalized value")]
    public decimal? CapitalizedValue { get; set; }

    /// <summary>
    /// Defaults to today so the form opens with a usable date.
    /// </summary>
    [Required(ErrorMessage = "Enter the capitalization date.")]
    [Display(Name = "Capitalization date")]
    [DataType(DataType.Date)]
    public DateOnly CapitalizationDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
}
