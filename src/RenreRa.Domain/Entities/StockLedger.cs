/*
 * One stock movement for an item, with separate in and out quantities, a transaction type and
 * date, and an optional godown, rate and reference type and id.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class StockLedger
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long ItemId { get; set; }
	public long? GodownId { get; set; }
	public StockTxnType TxnType { get; set; }
	public decimal QtyIn { get; set; }
	public decimal QtyOut { get; set; }
	public decimal? Rate { get; set; }
	public string? ReferenceType { get; set; }
	public long? ReferenceId { get; set; }
	public DateOnly TxnDate { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
}
