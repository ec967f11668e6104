/*
 * Request and result records for IValuationService. CreateLayerRequest feeds CreateLayerAsync and
 * ConsumeStockRequest feeds ConsumeStockAsync. ConsumeStockAsync's ConsumeStockResult lists one
 * LayerConsumption per layer drawn on, and ValuationSummary is what GetValuationSummaryAsync
 * returns.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public sealed record CreateLayerRequest
{
    public long CompanyId { get; init; }
    public long ItemId { get; init; }
    public long GodownId { get; init; }
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public DateOnly TxnDate { get; init; }
    public StockCostLayerSourceType SourceType { get; init; }
    /// <summary>
    /// Empty unless set; with SourceReferenceId it forms the pair that AssertLayersUntouchedAsync
    /// and VoidLayersAsync take.
    /// </summary>
    public string SourceReferenceType { get; init; } = string.Empty;
    public long SourceReferenceId { get; init; }
    public long UserId { get; init; }
}

public sealed record ConsumeStockRequest
{
    public long CompanyId { get; init; }
    public long ItemId { get; init; }
    public long GodownId { get; init; }
    public decimal Qty { get; init; }
    public StockValuationMethod Method { get; init; }
    /// <summary>
    /// Empty unless set; with ReferenceId it forms the pair that ReverseConsumptionAsync takes.
    /// </summary>
    public string ReferenceType { get; init; } = string.Empty;
    public long ReferenceId { get; init; }
    public DateOnly TxnDate { get; init; }
    public bool AllowShortfall { get; init; }
}

public sealed record LayerConsumption(long LayerId, decimal Qty, decimal Rate);

public sealed record ConsumeStockResult(decimal TotalCost, List<LayerConsumption> Consumptions);

public sealed record ValuationSummary(decimal Qty, decimal Value, decimal AvgRate);
