/*
 * Form model for a new stock item. It holds identity, unit, tax and price fields, stock thresholds
 * and tracking flags, and most of these are optional and left null when blank.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Form fields for a new item; opening quantity and rate are optional.
/// </summary>
public sealed class CreateItemViewModel
{
    [Required(ErrorMessage = "Enter an item code.")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the item name.")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Category")]
    public long? CategoryId { get; set; }

    [Display(Name = "Brand")]
    public long? BrandId { get; set; }

    [Required(ErrorMessage = "Choose a unit.")]
    public long UnitId { get; set; }

    [Display(Name = "Alternate unit")]
    public long? AltUnitId { get; set; }

    /// <summary>
    /// Defaults to 1, a one-to-one ratio between the unit and the alternate unit, when the field is
    /// left unchanged.
    /// </summary>
    [Display(Name = "Conversion factor")]
    public decimal ConversionFactor { get; set; } = 1.0000m;

    [Display(Name = "HSN/SAC")]
    public string? HsnSac { get; set; }

    [Display(Name = "GST rate")]
    public long? GstRateId { get; set; }

    [Display(Name = "Purchase rate")]
    public decimal? PurchaseRate { get; set; }

    [Display(Name = "Sales rate")]
    public decimal? SalesRate { get; set; }

    public decimal? Mrp { get; set; }

    /// <summary>
    /// Both opening fields are non-nullable and default to 0, so an item created without opening
    /// stock carries quantity 0 at rate 0.
    /// </summary>
    [Display(Name = "Opening quantity")]
    public decimal OpeningQty { get; set; }

    [Display(Name = "Opening rate")]
    public decimal OpeningRate { get; set; }

    [Display(Name = "Minimum stock")]
    public decimal? MinStock { get; set; }

    [Display(Name = "Maximum stock")]
    public decimal? MaxStock { get; set; }

    [Display(Name = "Reorder level")]
    public decimal? ReorderLevel { get; set; }

    public string? Barcode { get; set; }

    /// <summary>
    /// The three tracking flags are independent booleans that default to false, and this model does
    /// not cross-check them.
    /// </summary>
    [Display(Name = "Tracked by batch")]
    public bool BatchApplicable { get; set; }

    [Display(Name = "Tracked by serial number")]
    public bool SerialApplicable { get; set; }

    [Display(Name = "Tracked by expiry date")]
    public bool ExpiryApplicable { get; set; }
}
