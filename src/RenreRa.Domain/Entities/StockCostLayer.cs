/*
 * Records a lot of one item in one godown taken in at a rate on a date, keeping the original
 * quantity beside what remains, plus its source type and optional reference.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class StockCostLayer
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long ItemId { get; set; }
	public long GodownId { get; set; }
	public decimal QtyOriginal { get; set; }
	/// <summary>
	/// Starts equal in meaning to QtyOriginal and is what later draws reduce.
	/// </summary>
	public decimal QtyRemaining { get; set; }
	public decimal Rate { get; set; }
	public DateOnly TxnDate { get; set; }
	public StockCostLayerSourceType SourceType { get; set; }
	public string? SourceReferenceType { get; set; }
	public long? SourceReferenceId { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
}
