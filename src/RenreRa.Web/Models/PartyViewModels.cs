/*
 * Binding models for the create-customer and create-supplier forms, which share the same fields
 * except that only customers carry a price level. Only code and name are required, and every other
 * field is optional. The Display names supply the form labels.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class CreateCustomerViewModel
{
    /// <summary>
    /// Required treats an empty or whitespace-only string as missing, so the empty default on its
    /// own fails validation with this message.
    /// </summary>
    [Required(ErrorMessage = "Enter a customer code.")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the customer name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Null when no account group is picked; the payment term id behaves the same way.
    /// </summary>
    [Display(Name = "Account group")]
    public long? AccountGroupId { get; set; }

    /// <summary>
    /// Not nullable, so when the field is not posted it keeps the enum's zero value rather than
    /// null.
    /// </summary>
    [Display(Name = "GST registration")]
    public GstRegistrationType GstRegistrationType { get; set; }

    [Display(Name = "GSTIN")]
    public string? Gstin { get; set; }

    [Display(Name = "PAN")]
    public string? Pan { get; set; }

    public string? State { get; set; }

    [Display(Name = "State code")]
    public string? StateCode { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public string? Pincode { get; set; }

    [Display(Name = "Credit limit")]
    public decimal? CreditLimit { get; set; }

    /// <summary>
    /// A short, so it holds at most 32767 days.
    /// </summary>
    [Display(Name = "Credit days")]
    public short? CreditDays { get; set; }

    [Display(Name = "Payment term")]
    public long? PaymentTermId { get; set; }

    [Display(Name = "Price level")]
    public string? PriceLevel { get; set; }
}

public sealed class CreateSupplierViewModel
{
    [Required(ErrorMessage = "Enter a supplier code.")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the supplier name.")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Account group")]
    public long? AccountGroupId { get; set; }

    [Display(Name = "GST registration")]
    public GstRegistrationType GstRegistrationType { get; set; }

    [Display(Name = "GSTIN")]
    public string? Gstin { get; set; }

    [Display(Name = "PAN")]
    public string? Pan { get; set; }

    public string? State { get; set; }

    [Display(Name = "State code")]
    public string? StateCode { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public string? Pincode { get; set; }

    [Display(Name = "Credit limit")]
    public decimal? CreditLimit { get; set; }

    [Display(Name = "Credit days")]
    public short? CreditDays { get; set; }

    [Display(Name = "Payment term")]
    public long? PaymentTermId { get; set; }
}
