/*
 * One invoice row in a receipt or payment allocation list; Amount is nullable, so a blank row
 * binds as null.
 */
namespace RenreRa.Web.Models;

public sealed class AllocationRowViewModel
{
    public long InvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateOnly InvoiceDate { get; set; }
    public decimal Outstanding { get; set; }
    public decimal? Amount { get; set; }
}
