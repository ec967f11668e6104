/*
 * Form models for a sales return against an original invoice, with a required reason and rows of
 * item and quantity.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

// A return line carries no rate or discount: only an item and a qty are sent per line.
public sealed class ReturnLineRowViewModel
{
    [Display(Name = "Item")]
    public long? ItemId { get; set; }

    public decimal? Qty { get; set; }
}

public sealed class CreateSalesReturnViewModel
{
    [Required(ErrorMessage = "Choose the original sales invoice.")]
    [Display(Name = "Original sales invoice")]
    public long OriginalInvoiceId { get; set; }

    [Display(Name = "Godown")]
    public long? GodownId { get; set; }

    /// <summary>
    /// Pre-filled with today's date when the model is created.
    /// </summary>
    [Required(ErrorMessage = "Enter the return date.")]
    [Display(Name = "Return date")]
    [DataType(DataType.Date)]
    public DateOnly ReturnDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Required treats an empty or whitespace string as missing, so the empty default fails until a
    /// reason is typed.
    /// </summary>
    [Required(ErrorMessage = "Enter a reason for this return.")]
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// The row type is shared with the purchase return form, and the list starts empty rather than
    /// null.
    /// </summary>
    public List<ReturnLineRowViewModel> Lines { get; set; } = new();
}
