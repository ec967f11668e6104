namespace RenreRa.Web.Models;

/// <summary>
/// Cancels an invoice, optionally with a reason.
/// </summary>
public sealed class CancelInvoiceViewModel
{
    public long Id { get; set; }

    /// <summary>
    /// Null or empty is allowed, since the reason is optional.
    /// </summary>
    public string? Reason { get; set; }
}
