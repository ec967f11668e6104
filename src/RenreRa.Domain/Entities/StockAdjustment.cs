/*
 * Holds the header of a stock adjustment in a single godown with number, date, reason, status and
 * audit ids and times; the adjusted lines themselves are not held here.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class StockAdjustment
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public string AdjustmentNumber { get; set; } = null!;
	public DateOnly AdjustmentDate { get; set; }
	/// <summary>
	/// Unlike the invoice and return headers, the godown here is required rather than nullable.
	/// </summary>
	public long GodownId { get; set; }
	public string Reason { get; set; } = string.Empty;
	public VoucherStatus Status { get; set; }
	public string? IdempotencyKey { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
	public long? PostedBy { get; set; }
	public DateTime? PostedAt { get; set; }
	public long? CancelledBy { get; set; }
	public DateTime? CancelledAt { get; set; }
	public string? CancelReason { get; set; }
}
