/*
 * One numbered line of a stock adjustment: item, unit, a direction, a quantity and an optional
 * rate.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class StockAdjustmentItem
{
	public long Id { get; set; }
	public long AdjustmentId { get; set; }
	public int LineNo { get; set; }
	public long ItemId { get; set; }
	public long UnitId { get; set; }
	public AdjustmentDirection Direction { get; set; }
	public decimal Qty { get; set; }
	public decimal? Rate { get; set; }
}
