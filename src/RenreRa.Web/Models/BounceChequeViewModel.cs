/*
 * Form data for bouncing a cheque by id, with an optional reason.
 */
namespace RenreRa.Web.Models;

public sealed class BounceChequeViewModel
{
    public long Id { get; set; }

    public string? Reason { get; set; }
}
