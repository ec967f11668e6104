/*
 * Form models for moving stock from a source godown to a destination godown on a date, with an
 * optional narration and item-and-quantity rows.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

// A transfer line carries no rate: only an item and a qty are sent per line.
public sealed class TransferLineRowViewModel
{
    [Display(Name = "Item")]
    public long? ItemId { get; set; }

    public decimal? Qty { get; set; }
}

public sealed class CreateStockTransferViewModel
{
    /// <summary>
    /// Both godown ids are non-nullable longs, so Required on them never sees null and does not
    /// reject 0.
    /// </summary>
    [Required(ErrorMessage = "Choose the source godown.")]
    [Display(Name = "From godown")]
    public long FromGodownId { get; set; }

    [Required(ErrorMessage = "Choose the destination godown.")]
    [Display(Name = "To godown")]
    public long ToGodownId { get; set; }

    [Required(ErrorMessage = "Enter the transfer date.")]
    [Display(Name = "Transfer date")]
    [DataType(DataType.Date)]
    public DateOnly TransferDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    public string? Narration { get; set; }

    /// <summary>
    /// Starts empty rather than null when no rows are posted.
    /// </summary>
    public List<TransferLineRowViewModel> Lines { get; set; } = new();
}
