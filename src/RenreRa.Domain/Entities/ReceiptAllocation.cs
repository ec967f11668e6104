namespace RenreRa.Domain.Entities;

/// <summary>
/// Links one receipt to one sales invoice with the share of the receipt applied there.
/// </summary>
public class ReceiptAllocation
{
    public long Id { get; set; }
    public long ReceiptId { get; set; }
    public long SalesInvoiceId { get; set; }
    public decimal AllocatedAmount { get; set; }
    public DateTime? CreatedAt { get; set; }
}
