/*
 * Form model for moving an asset: a required transfer date, an optional new location and an
 * optional reason.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Capturing an asset's new location.
/// </summary>
public sealed class TransferAssetViewModel
{
    /// <summary>
    /// Defaults to today's date when the model is created.
    /// </summary>
    [Required(ErrorMessage = "Enter the transfer date.")]
    [Display(Name = "Transfer date")]
    [DataType(DataType.Date)]
    public DateOnly TransferDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Display(Name = "New location")]
    public string? ToLocation { get; set; }

    public string? Reason { get; set; }
}
