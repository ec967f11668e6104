/*
 * Applies part of one payment to one purchase invoice, holding the amount allocated to it.
 */
namespace RenreRa.Domain.Entities;

public class PaymentAllocation
{
	public long Id { get; set; }
	public long PaymentId { get; set; }
	public long PurchaseInvoiceId { get; set; }
	public decimal AllocatedAmount { get; set; }
	public DateTime? CreatedAt { get; set; }
}
