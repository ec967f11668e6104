/*
 * Declares cost-layer valuation. Layers are created and later consumed for an item and godown.
 * Consumption is reversed by the consuming reference, while layers are checked or voided by the
 * reference that created them. It also reads a per-unit cost recorded for a sale, and an item's
 * quantity, value and average rate, optionally for one godown.
 */
namespace RenreRa.Application.Interfaces;

public interface IValuationService
{
    Task<long> CreateLayerAsync(CreateLayerRequest request, CancellationToken cancellationToken = default);
    Task<ConsumeStockResult> ConsumeStockAsync(ConsumeStockRequest request, CancellationToken cancellationToken = default);
    Task<int> ReverseConsumptionAsync(string referenceType, long referenceId, CancellationToken cancellationToken = default);
    Task AssertLayersUntouchedAsync(string sourceReferenceType, long sourceReferenceId, CancellationToken cancellationToken = default);
    Task VoidLayersAsync(string sourceReferenceType, long sourceReferenceId, CancellationToken cancellationToken = default);
    Task<decimal> GetOriginalSaleCostPerUnitAsync(string referenceType, long referenceId, long itemId, CancellationToken cancellationToken = default);
    Task<ValuationSummary> GetValuationSummaryAsync(long companyId, long itemId, long? godownId = null, CancellationToken cancellationToken = default);
}
