/*
 * Records a quantity drawn from one cost layer, named by LayerId, at a rate on a date, against a
 * reference type and id.
 */
namespace RenreRa.Domain.Entities;

public class StockLayerConsumption
{
	public long Id { get; set; }
	public long LayerId { get; set; }
	public decimal Qty { get; set; }
	public decimal Rate { get; set; }
	public string ReferenceType { get; set; } = string.Empty;
	public long ReferenceId { get; set; }
	public DateOnly TxnDate { get; set; }
	public DateTime? CreatedAt { get; set; }
}
