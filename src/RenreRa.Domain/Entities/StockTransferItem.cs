/*
 * One numbered line of a stock transfer: item, unit and quantity.
 */
namespace RenreRa.Domain.Entities;

public class StockTransferItem
{
	public long Id { get; set; }
	public long TransferId { get; set; }
	public int LineNo { get; set; }
	public long ItemId { get; set; }
	public long UnitId { get; set; }
	public decimal Qty { get; set; }
}
