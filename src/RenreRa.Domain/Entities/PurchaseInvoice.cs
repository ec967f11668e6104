/*
 * Holds the header of a purchase invoice from a supplier ledger: own and supplier invoice numbers,
 * dates, place of supply, godown, status and money totals split into subtotal, discount, taxable
 * value, CGST, SGST, IGST and round-off. It also keeps the amount paid, the posting and payment
 * voucher ids, an optional migration batch id and audit ids and times.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class PurchaseInvoice
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public long? BranchId { get; set; }
	/// <summary>
	/// The null! initialiser leaves this null on a new instance; it must be assigned before the
	/// value is relied on.
	/// </summary>
	public string InvoiceNumber { get; set; } = null!;
	public string? SupplierInvoiceNumber { get; set; }
	public DateOnly InvoiceDate { get; set; }
	public long SupplierLedgerId { get; set; }
	public string? SupplierGstin { get; set; }
	public string? PlaceOfSupplyStateCode { get; set; }
	public long? PaymentTermId { get; set; }
	public DateOnly? DueDate { get; set; }
	public long? GodownId { get; set; }
	public VoucherStatus Status { get; set; }
	public decimal Subtotal { get; set; }
	public decimal DiscountTotal { get; set; }
	public decimal TaxableTotal { get; set; }
	public decimal CgstTotal { get; set; }
	public decimal SgstTotal { get; set; }
	public decimal IgstTotal { get; set; }
	public decimal RoundOff { get; set; }
	public decimal GrandTotal { get; set; }
	public decimal AmountPaid { get; set; }
	public long? PaymentLedgerId { get; set; }
	public string? Narration { get; set; }
	public string? IdempotencyKey { get; set; }
	public long? MigrationBatchId { get; set; }
	public long? VoucherId { get; set; }
	public long? PaymentVoucherId { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
	public long? PostedBy { get; set; }
	public DateTime? PostedAt { get; set; }
	public long? CancelledBy { get; set; }
	public DateTime? CancelledAt { get; set; }
	public string? CancelReason { get; set; }
}
