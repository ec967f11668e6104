/*
 * Form model for registering a fixed asset by hand. It carries the asset's identity, its purchase
 * figures and its depreciation settings, and the attributes drive model validation and the label
 * shown for each field.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// Create a fixed asset by hand (no source invoices).
/// </summary>
public sealed class CreateAssetViewModel
{
    [Required(ErrorMessage = "Enter an asset code.")]
    [Display(Name = "Asset code")]
    public string AssetCode { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter an asset name.")]
    [Display(Name = "Asset name")]
    public string AssetName { get; set; } = string.Empty;

    [Required(ErrorMessage = "Choose a category.")]
    public long CategoryId { get; set; }

    [Display(Name = "Supplier")]
    public long? SupplierLedgerId { get; set; }

    [Display(Name = "Invoice reference")]
    public string? InvoiceReference { get; set; }

    /// <summary>
    /// Defaults to today's date when the model is created, so a new form opens pre-filled.
    /// </summary>
    [Required(ErrorMessage = "Enter the purchase date.")]
    [Display(Name = "Purchase date")]
    [DataType(DataType.Date)]
    public DateOnly PurchaseDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Range compares the value as a double: 0.01 passes, while 0 or 0.005 fails, and in practice
    /// there is no upper bound.
    /// </summary>
    [Required(ErrorMessage = "Enter the purchase value.")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Purchase value must be greater than zero.")]
    [Display(Name = "Purchase value")]
    public decimal PurchaseValue { get; set; }

    [Display(Name = "GST amount")]
    public decimal GstAmount { get; set; }

    public string? Location { get; set; }

    /// <summary>
    /// Uses the same Range rule as the purchase value, so a fractional life such as 2.5 years is
    /// accepted but 0 is not.
    /// </summary>
    [Required(ErrorMessage = "Enter the useful life.")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Useful life must be greater than zero.")]
    [Display(Name = "Useful life (years)")]
    public decimal UsefulLifeYears { get; set; }

    [Required(ErrorMessage = "Choose a depreciation method.")]
    [Display(Name = "Depreciation method")]
    public DepreciationMethod DepreciationMethod { get; set; }

    /// <summary>
    /// Optional and not checked against the chosen method in this model; it stays null when the
    /// field is blank.
    /// </summary>
    [Display(Name = "Depreciation rate % (WDV only)")]
    public decimal? DepreciationRate { get; set; }

    [Display(Name = "Residual value")]
    public decimal ResidualValue { get; set; }
}
