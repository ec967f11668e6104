/*
 * Holds the header of a return against an earlier sales invoice named by OriginalInvoiceId, with
 * its own number, date, customer, reason, status and tax-split totals, plus the voucher link and
 * audit ids and times.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class SalesReturn
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public long? BranchId { get; set; }
	public long OriginalInvoiceId { get; set; }
	public string ReturnNumber { get; set; } = null!;
	public DateOnly ReturnDate { get; set; }
	public long CustomerLedgerId { get; set; }
	public string? CustomerGstin { get; set; }
	/// <summary>
	/// Declared non-nullable, yet null! leaves it null on a fresh instance until a state code is
	/// assigned.
	/// </summary>
	public string PlaceOfSupplyStateCode { get; set; } = null!;
	public long? GodownId { get; set; }
	/// <summary>
	/// Starts as an empty string, so an unset reason is never null.
	/// </summary>
	public string Reason { get; set; } = string.Empty;
	public VoucherStatus Status { get; set; }
	public decimal Subtotal { get; set; }
	public decimal DiscountTotal { get; set; }
	public decimal TaxableTotal { get; set; }
	public decimal CgstTotal { get; set; }
	public decimal SgstTotal { get; set; }
	public decimal IgstTotal { get; set; }
	public decimal RoundOff { get; set; }
	public decimal GrandTotal { get; set; }
	public string? Narration { get; set; }
	public string? IdempotencyKey { get; set; }
	public long? VoucherId { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
	public long? PostedBy { get; set; }
	public DateTime? PostedAt { get; set; }
	public long? CancelledBy { get; set; }
	public DateTime? CancelledAt { get; set; }
	public string? CancelReason { get; set; }
}
