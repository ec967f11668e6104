/*
 * Form model that records an asset's disposal: date, type, sale proceeds, the ledger that receives
 * them and an optional reason.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// Capturing the outcome of an asset leaving the register.
/// </summary>
public sealed class DisposeAssetViewModel
{
    [Required(ErrorMessage = "Enter the disposal date.")]
    [Display(Name = "Disposal date")]
    [DataType(DataType.Date)]
    public DateOnly DisposalDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    [Required(ErrorMessage = "Choose a disposal type.")]
    [Display(Name = "Type")]
    public AssetDisposalType DisposalType { get; set; }

    /// <summary>
    /// Defaults to 0 when left out; the receiving ledger below is optional and this model does not
    /// tie it to the proceeds.
    /// </summary>
    [Display(Name = "Sale proceeds")]
    public decimal SaleProceeds { get; set; }

    [Display(Name = "Receive into")]
    public long? ReceiptLedgerId { get; set; }

    public string? Reason { get; set; }
}
