using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Captures the full financial picture at the moment of disposal so the
/// gain/loss figure is fully auditable — every number at the point of sale
/// is snapshotted here, independent of whatever happens to the live
/// FixedAsset row afterwards.
/// </summary>
public class AssetDisposal
{
    public long Id { get; set; }
    public long AssetId { get; set; }
    public DateOnly DisposalDate { get; set; }

    public AssetDisposalType DisposalType { get; set; }

    /// <summary>
    /// Sale proceeds of zero on a scrap still give a loss equal to the net book value.
    /// </summary>
    public decimal SaleProceeds { get; set; }                  // 0 for Scrapped/WrittenOff
    public decimal CostAtDisposal { get; set; }
    public decimal AccumulatedDepreciationAtDisposal { get; set; }
    /// <summary>
    /// NetBookValue is CostAtDisposal minus AccumulatedDepreciationAtDisposal, e.g. 50000 - 30000 =
    /// 20000.
    /// </summary>
    public decimal NetBookValue { get; set; }
    /// <summary>
    /// Positive is a gain and negative a loss; proceeds of 25000 against an NBV of 20000 give
    /// +5000.
    /// </summary>
    public decimal GainLoss { get; set; }                      // proceeds - NBV
    public long? VoucherId { get; set; }

    public string? Reason { get; set; }

    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
