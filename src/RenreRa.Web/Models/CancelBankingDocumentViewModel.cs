/*
 * Form data for cancelling a banking document by id, with an optional reason.
 */
namespace RenreRa.Web.Models;

public sealed class CancelBankingDocumentViewModel
{
    public long Id { get; set; }

    public string? Reason { get; set; }
}
