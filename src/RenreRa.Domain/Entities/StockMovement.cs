/*
 * Carries one quantity move for an item into or out of stock, with an optional godown and rate,
 * the referencing document, and the acting user.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>Input of IStockService.MoveStockInAsync/MoveStockOutAsync; not persisted.</summary>
public class StockMovement
{
    public long CompanyId { get; set; }
    public long ItemId { get; set; }
    public long? GodownId { get; set; }
    public StockTxnType TxnType { get; set; }
    public decimal Qty { get; set; }
    public decimal? Rate { get; set; }
    public string ReferenceType { get; set; } = string.Empty;
    public long ReferenceId { get; set; }
    public DateOnly TxnDate { get; set; }
    public long UserId { get; set; }
}
