/*
 * Describes money received from a customer ledger into a payment ledger by a payment mode, with an
 * optional cheque and a post-dated flag, a status, and links to the voucher and cheque it
 * produces. Creation, posting and cancellation each keep their own nullable user id and time.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class Receipt
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public long? BranchId { get; set; }
	/// <summary>
	/// The null! initialiser only silences the nullable warning; a fresh instance holds null until
	/// a number is assigned.
	/// </summary>
	public string ReceiptNumber { get; set; } = null!;
	public DateOnly ReceiptDate { get; set; }
	public long CustomerLedgerId { get; set; }
	public long PaymentModeId { get; set; }
	public long PaymentLedgerId { get; set; }
	public bool IsPdc { get; set; }
	public decimal Amount { get; set; }
	public string? ReferenceNumber { get; set; }
	public string? ChequeNumber { get; set; }
	public DateOnly? ChequeDate { get; set; }
	public string? ChequeBankName { get; set; }
	public string? Narration { get; set; }
	public ReceiptPaymentStatus Status { get; set; }
	public long? VoucherId { get; set; }
	public long? ChequeId { get; set; }
	public string? IdempotencyKey { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
	public long? PostedBy { get; set; }
	public DateTime? PostedAt { get; set; }
	public long? CancelledBy { get; set; }
	public DateTime? CancelledAt { get; set; }
	public string? CancelReason { get; set; }
}
