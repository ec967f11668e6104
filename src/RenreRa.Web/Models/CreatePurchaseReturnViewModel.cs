/*
 * Form model for a purchase return against an original invoice, with a required reason and rows of
 * item and quantity.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreatePurchaseReturnViewModel
{
    [Required(ErrorMessage = "Choose the original purchase invoice.")]
    [Display(Name = "Original purchase invoice")]
    public long OriginalInvoiceId { get; set; }

    [Display(Name = "Godown")]
    public long? GodownId { get; set; }

    [Required(ErrorMessage = "Enter the return date.")]
    [Display(Name = "Return date")]
    [DataType(DataType.Date)]
    public DateOnly ReturnDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Defaults to an empty string, and Required treats empty or whitespace text as missing, so a
    /// blank reason fails.
    /// </summary>
    [Required(ErrorMessage = "Enter a reason for this return.")]
    public string Reason { get; set; } = string.Empty;

    public List<ReturnLineRowViewModel> Lines { get; set; } = new();
}
