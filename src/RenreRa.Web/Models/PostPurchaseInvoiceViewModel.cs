using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Posts a draft purchase invoice, with any amount paid now and the
/// ledger it is paid from.
/// </summary>
public sealed class PostPurchaseInvoiceViewModel
{
    public long Id { get; set; }

    /// <summary>
    /// Zero leaves the full invoice amount payable.
    /// </summary>
    [Display(Name = "Amount paid now")]
    public decimal AmountPaid { get; set; }

    [Display(Name = "Payment ledger")]
    public long? PaymentLedgerId { get; set; }
}
