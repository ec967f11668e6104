/*
 * Keeps a cost-layer ledger per company, item and godown, where each inbound movement adds a layer
 * with a quantity and rate and each outbound movement draws quantity down from open layers and
 * returns its rounded cost. Draw-downs go oldest layer first at each layer's own rate, or spread
 * across all open layers at one average rate for the weighted-average method. Every draw is
 * recorded as a consumption row tagged with the caller's reference type and id, which the reversal
 * and per-unit sale-cost lookups later find by that reference. Source layers can be voided only
 * while none of their quantity has been drawn. A summary query reports on-hand quantity, value and
 * average rate.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Infrastructure implementation of <see cref="IValuationService"/>.
/// Reads/writes the per-godown cost-layer ledger. No GL postings here -
/// it only returns the cost of each movement.
/// </summary>
public sealed class ValuationService : IValuationService
{
    /// <summary>
    /// All reads and writes go through this one context; the consume and reverse methods change
    /// tracked layer entities in place and then persist them with SaveChangesAsync.
    /// </summary>
    private readonly FinanceDbContext _dbContext;

    public ValuationService(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Both QtyOriginal and QtyRemaining start at the given quantity; AssertLayersUntouchedAsync
    /// relies on that equality to tell an untouched layer. The rate is not checked. The Id is read
    /// only after the save.
    /// </summary>
    public async Task<long> CreateLayerAsync(CreateLayerRequest request, CancellationToken cancellationToken = default)
    {
        if (request.Qty <= 0)
        {
            throw new AccountingException("INVALID_STOCK_MOVEMENT", "A cost layer needs a positive quantity.");
        }

        var layer = new StockCostLayer
        {
            CompanyId = request.CompanyId,
            ItemId = request.ItemId,
            GodownId = request.GodownId,
            QtyOriginal = request.Qty,
            QtyRemaining = request.Qty,
            Rate = request.Rate,
            TxnDate = request.TxnDate,
            SourceType = request.SourceType,
            SourceReferenceType = request.SourceReferenceType,
            SourceReferenceId = request.SourceReferenceId,
            CreatedBy = request.UserId,
            CreatedAt = DateTime.UtcNow
        };

        _dbContext.StockCostLayers.Add(layer);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return layer.Id;
    }

    public async Task<ConsumeStockResult> ConsumeStockAsync(ConsumeStockRequest request,
        CancellationToken cancellationToken = default)
    {
        var remainingToConsume = request.Qty;
        if (remainingToConsume <= 0)
        {
            throw new AccountingException("INVALID_STOCK_MOVEMENT", "Cannot consume a zero/negative quantity.");
        }

        // SELECT ... FOR UPDATE row locks - two concurrent consume calls on the same item+godown
        // serialize here instead of racing the fetch-then-update gap.
        var layers = await _dbContext.StockCostLayers
            .FromSqlInterpolated($"""
                SELECT * FROM tbl_fin_stock_cost_layer
                WHERE company_id = {request.CompanyId} AND item_id = {request.ItemId} AND godown_id = {request.GodownId} AND qty_remaining > 0
                ORDER BY txn_date ASC, id ASC FOR UPDATE
                """)
            .ToListAsync(cancellationToken);

        var consumptions = new List<LayerConsumption>();
        decimal totalCost = 0m;
        // Starts as the rate of the newest open layer; the oldest-first loop replaces it with the
        // last layer it touched and the average branch with the average rate. With no open layers
        // it is 0, so an allowed shortfall then adds no cost.
        decimal lastRate = layers.Count > 0 ? layers[^1].Rate : 0m; // for AllowShortfall/negative: project the last-known rate

        // Example: open layers of 10 at 5 and 30 at 9 give 40 units worth 320, an average of 8.
        // Consuming 20 takes shares of 5 and 15, leaving 5 and 15, and costs 20 × 8 = 160.
        if (request.Method == StockValuationMethod.WeightedAverage)
        {
            var totalQtyAvg = layers.Sum(l => l.QtyRemaining);
            if (totalQtyAvg > 0)
            {
                var totalValueAvg = layers.Sum(l => l.QtyRemaining * l.Rate);
                var avgRate = totalValueAvg / totalQtyAvg;
                // Caps the draw at what is on hand; any excess stays in remainingToConsume and is
                // handled as a shortfall below.
                var consumable = Math.Min(remainingToConsume, totalQtyAvg);

                if (consumable > 0)
                {
                    foreach (var layer in layers)
                    {
                        if (remainingToConsume <= 0)
                        {
                            break;
                        }

                        var take = Math.Min(layer.QtyRemaining / totalQtyAvg * consumable, layer.QtyRemaining);
                        // Caps the proportional share so decimal rounding never takes more than is
                        // still owed; any tiny remainder left over is drawn from the layers that
                        // still hold stock in a second pass below.
                        take = Math.Min(take, remainingToConsume);
                        if (take <= 0)
                        {
                            continue;
                        }

                        layer.QtyRemaining -= take;
                        consumptions.Add(new LayerConsumption(layer.Id, take, avgRate));
                        totalCost += take * avgRate;
                        remainingToConsume -= take;
                    }

                    // Proportional shares can fall short by a tiny decimal remainder, for example
                    // with thirds. This pass takes it from the first layers that still hold stock,
                    // in query order, at the same average rate.
                    foreach (var layer in layers)
                    {
                        if (remainingToConsume <= 0)
                        {
                            break;
                        }

                        var extra = Math.Min(layer.QtyRemaining, remainingToConsume);
                        if (extra <= 0)
                        {
                            continue;
                        }

                        layer.QtyRemaining -= extra;
                        consumptions.Add(new LayerConsumption(layer.Id, extra, avgRate));
                        totalCost += extra * avgRate;
                        remainingToConsume -= extra;
                    }
                }

                // Lets an allowed shortfall be costed at the average rate rather than at the
                // newest layer's rate.
                lastRate = avgRate;
            }
        }
        else
        {
            // Layers arrive ordered by txn_date then id, so the oldest stock is drawn first, each
            // slice at its own rate. Example: 10 at 5 and 30 at 9, consuming 20, costs 10 × 5 + 10
            // × 9 = 140, and lastRate becomes 9.
            foreach (var layer in layers)
            {
                if (remainingToConsume <= 0)
                {
                    break;
                }

                var take = Math.Min(layer.QtyRemaining, remainingToConsume);
                if (take <= 0)
                {
                    continue;
                }

                layer.QtyRemaining -= take;
                consumptions.Add(new LayerConsumption(layer.Id, take, layer.Rate));
                totalCost += take * layer.Rate;
                remainingToConsume -= take;
                lastRate = layer.Rate;
            }
        }

        // On the throw path this method saves nothing. When shortfall is allowed, the missing
        // quantity is only added to the cost and gets no consumption row.
        if (remainingToConsume > 0)
        {
            if (!request.AllowShortfall)
            {
                throw new AccountingException("NEGATIVE_STOCK",
                    $"Not enough stock for item #{request.ItemId} at this godown to cost this movement (short by {remainingToConsume:F3}).");
            }

            // Negative-stock projection: cost the shortfall at the last known rate rather than throwing.
            // No placeholder layer is created.
            totalCost += remainingToConsume * lastRate;
        }

        // This save writes the reduced QtyRemaining values; the consumption rows are added
        // afterwards and written by a second save.
        await _dbContext.SaveChangesAsync(cancellationToken);

        foreach (var consumption in consumptions)
        {
            _dbContext.StockLayerConsumptions.Add(new StockLayerConsumption
            {
                LayerId = consumption.LayerId,
                Qty = consumption.Qty,
                Rate = consumption.Rate,
                ReferenceType = request.ReferenceType,
                ReferenceId = request.ReferenceId,
                TxnDate = request.TxnDate,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Only the total is rounded to 2 places; each LayerConsumption keeps its unrounded
        // quantity and rate.
        return new ConsumeStockResult(RoundMoney(totalCost), consumptions);
    }

    /// <summary>
    /// Adds each recorded consumption quantity back to its layer and returns how many rows were
    /// applied, zero when none match. FirstAsync throws if a row's layer no longer exists.
    /// </summary>
    public async Task<int> ReverseConsumptionAsync(string referenceType, long referenceId,
        CancellationToken cancellationToken = default)
    {
        var rows = await _dbContext.StockLayerConsumptions
            .Where(c => c.ReferenceType == referenceType && c.ReferenceId == referenceId)
            .ToListAsync(cancellationToken);

        foreach (var row in rows)
        {
            var layer = await _dbContext.StockCostLayers.FirstAsync(l => l.Id == row.LayerId, cancellationToken);
            layer.QtyRemaining += row.Qty;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        return rows.Count;
    }

    /// <summary>
    /// A source counts as touched when any of its layers has QtyRemaining different from
    /// QtyOriginal, meaning some quantity was drawn and not fully restored.
    /// </summary>
    public async Task AssertLayersUntouchedAsync(string sourceReferenceType, long sourceReferenceId,
        CancellationToken cancellationToken = default)
    {
        var touched = await _dbContext.StockCostLayers.AnyAsync(l => l.SourceReferenceType == sourceReferenceType
            && l.SourceReferenceId == sourceReferenceId && l.QtyRemaining != l.QtyOriginal, cancellationToken);
        if (touched)
        {
            throw new AccountingException("LAYER_ALREADY_CONSUMED",
                "This stock has already been partly or fully sold/transferred out and cannot be cancelled. Reverse the downstream transaction(s) first.");
        }
    }

    /// <summary>
    /// Runs the untouched check first, so a partly consumed source throws and none of its layers
    /// are deleted.
    /// </summary>
    public async Task VoidLayersAsync(string sourceReferenceType, long sourceReferenceId,
        CancellationToken cancellationToken = default)
    {
        await AssertLayersUntouchedAsync(sourceReferenceType, sourceReferenceId, cancellationToken);

        var layers = await _dbContext.StockCostLayers
            .Where(l => l.SourceReferenceType == sourceReferenceType && l.SourceReferenceId == sourceReferenceId)
            .ToListAsync(cancellationToken);
        _dbContext.StockCostLayers.RemoveRange(layers);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the quantity-weighted average of the recorded rates for that reference and item, for
    /// example 10 at 5 plus 10 at 9 gives 7. Gives 0 when no rows match. Shortfall quantities were
    /// never recorded, so they do not count.
    /// </summary>
    public async Task<decimal> GetOriginalSaleCostPerUnitAsync(string referenceType, long referenceId, long itemId,
        CancellationToken cancellationToken = default)
    {
        var agg = await _dbContext.StockLayerConsumptions
            .Where(c => c.ReferenceType == referenceType && c.ReferenceId == referenceId)
            .Join(_dbContext.StockCostLayers, c => c.LayerId, l => l.Id, (c, l) => new { c.Qty, c.Rate, l.ItemId })
            .Where(x => x.ItemId == itemId)
            .GroupBy(_ => 1)
            .Select(g => new { Qty = g.Sum(x => x.Qty), Value = g.Sum(x => x.Qty * x.Rate) })
            .FirstOrDefaultAsync(cancellationToken);

        return agg is null || agg.Qty <= 0 ? 0m : RoundMoney(agg.Value / agg.Qty);
    }

    /// <summary>
    /// With no godown given, the summary covers all godowns of the item.
    /// </summary>
    public async Task<ValuationSummary> GetValuationSummaryAsync(long companyId, long itemId, long? godownId,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.StockCostLayers.Where(l => l.CompanyId == companyId && l.ItemId == itemId);
        if (godownId.HasValue)
        {
            query = query.Where(l => l.GodownId == godownId);
        }

        // Grouping on a constant gets both sums from a single query; the result is null when no
        // layers match, which the code below turns into zeros.
        var agg = await query
            .GroupBy(_ => 1)
            .Select(g => new { Qty = g.Sum(l => l.QtyRemaining), Value = g.Sum(l => l.QtyRemaining * l.Rate) })
            .FirstOrDefaultAsync(cancellationToken);

        var qty = agg?.Qty ?? 0m;
        var value = RoundMoney(agg?.Value ?? 0m);
        // The average is taken from the already rounded value, for example quantity 3 and value 10
        // give 3.33.
        return new ValuationSummary(qty, value, qty > 0 ? RoundMoney(value / qty) : 0m);
    }

    /// <summary>
    /// Midpoints move away from zero, so 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
