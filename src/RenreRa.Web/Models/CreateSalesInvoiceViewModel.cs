/*
 * Form models for a draft sales invoice; the line row type here is also used by the purchase
 * invoice form.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// Every line field is nullable, so a blank cell in a row binds as null instead of failing
/// validation.
/// </summary>
public sealed class InvoiceLineRowViewModel
{
    [Display(Name = "Item")]
    public long? ItemId { get; set; }

    public decimal? Qty { get; set; }

    public decimal? Rate { get; set; }

    [Display(Name = "Discount")]
    public decimal? DiscountAmount { get; set; }
}

public sealed class CreateSalesInvoiceViewModel
{
    [Required(ErrorMessage = "Enter the invoice date.")]
    [Display(Name = "Invoice date")]
    [DataType(DataType.Date)]
    public DateOnly InvoiceDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Unlike the supplier on the purchase form, the customer is optional and has no Required
    /// attribute.
    /// </summary>
    [Display(Name = "Customer")]
    public long? CustomerLedgerId { get; set; }

    [Display(Name = "Godown")]
    public long? GodownId { get; set; }

    [Display(Name = "Payment term")]
    public long? PaymentTermId { get; set; }

    [Display(Name = "Collect TCS")]
    public long? TcsCategoryId { get; set; }

    public string? Narration { get; set; }

    public List<InvoiceLineRowViewModel> Lines { get; set; } = new();
}
