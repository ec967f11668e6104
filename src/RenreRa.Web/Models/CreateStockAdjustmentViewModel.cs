/*
 * Form models for a stock adjustment in one godown: a required reason and rows, each with an item,
 * a quantity, a direction and an optional rate.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class AdjustmentLineRowViewModel
{
    [Display(Name = "Item")]
    public long? ItemId { get; set; }

    public decimal? Qty { get; set; }

    /// <summary>
    /// Not nullable, so a row that posts no direction takes the enum's zero value.
    /// </summary>
    public AdjustmentDirection Direction { get; set; }

    public decimal? Rate { get; set; }
}

public sealed class CreateStockAdjustmentViewModel
{
    /// <summary>
    /// A non-nullable long, so Required never sees null here and does not reject 0.
    /// </summary>
    [Required(ErrorMessage = "Choose a godown.")]
    public long GodownId { get; set; }

    [Required(ErrorMessage = "Enter the adjustment date.")]
    [Display(Name = "Adjustment date")]
    [DataType(DataType.Date)]
    public DateOnly AdjustmentDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Required(ErrorMessage = "Enter a reason for this adjustment.")]
    public string Reason { get; set; } = string.Empty;

    public List<AdjustmentLineRowViewModel> Lines { get; set; } = new();
}
