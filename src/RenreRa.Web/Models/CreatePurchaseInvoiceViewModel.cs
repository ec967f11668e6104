/*
 * Form model for a draft purchase invoice: header fields plus line rows of the same type the sales
 * invoice form uses.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class CreatePurchaseInvoiceViewModel
{
    [Required(ErrorMessage = "Enter the invoice date.")]
    [Display(Name = "Invoice date")]
    [DataType(DataType.Date)]
    public DateOnly InvoiceDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Required(ErrorMessage = "Choose a supplier.")]
    [Display(Name = "Supplier")]
    public long SupplierLedgerId { get; set; }

    [Display(Name = "Supplier invoice number")]
    public string? SupplierInvoiceNumber { get; set; }

    [Display(Name = "Godown")]
    public long? GodownId { get; set; }

    [Display(Name = "Payment term")]
    public long? PaymentTermId { get; set; }

    public string? Narration { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so code can iterate it even when no line rows are
    /// posted.
    /// </summary>
    public List<InvoiceLineRowViewModel> Lines { get; set; } = new();
}
