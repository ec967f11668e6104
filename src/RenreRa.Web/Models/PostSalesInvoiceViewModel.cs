using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Posts a draft sales invoice, with any amount received now and the
/// ledger it is received into.
/// </summary>
public sealed class PostSalesInvoiceViewModel
{
    public long Id { get; set; }

    /// <summary>
    /// Zero means nothing received now; the whole amount stays outstanding.
    /// </summary>
    [Display(Name = "Amount received now")]
    public decimal AmountReceived { get; set; }

    /// <summary>
    /// Only needed when the amount received is above zero.
    /// </summary>
    [Display(Name = "Payment ledger")]
    public long? PaymentLedgerId { get; set; }
}
