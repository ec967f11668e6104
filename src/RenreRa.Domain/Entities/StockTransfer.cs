/*
 * Holds the header of a stock move from one godown to another, with number, date, status,
 * narration and audit ids and times for creation, posting and cancellation.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class StockTransfer
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	/// <summary>
	/// The null! initialiser leaves this null on a new instance until a number is assigned.
	/// </summary>
	public string TransferNumber { get; set; } = null!;
	public DateOnly TransferDate { get; set; }
	public long FromGodownId { get; set; }
	public long ToGodownId { get; set; }
	public VoucherStatus Status { get; set; }
	public string? Narration { get; set; }
	public string? IdempotencyKey { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
	public long? PostedBy { get; set; }
	public DateTime? PostedAt { get; set; }
	public long? CancelledBy { get; set; }
	public DateTime? CancelledAt { get; set; }
	public string? CancelReason { get; set; }
}
