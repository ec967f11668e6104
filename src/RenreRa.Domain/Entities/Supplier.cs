/*
 * Ties a supplier to its ledger within a company, with its GST registration type, an optional
 * payment term and an active flag that starts true.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class Supplier
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long LedgerId { get; set; }
	public GstRegistrationType GstRegistrationType { get; set; }
	public long? PaymentTermId { get; set; }
	public bool IsActive { get; set; } = true;
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
}
