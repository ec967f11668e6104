namespace RenreRa.Domain.Entities;

/// <summary>
/// One row per depreciation period per asset. (AssetId, PeriodStart, PeriodEnd)
/// is UNIQUE in the database — depreciation must never be posted twice for
/// the same period; the unique index is the hard guarantee, the service layer
/// gives a friendly error before reaching it.
/// </summary>
public class AssetDepreciationEntry
{
    public long Id { get; set; }
    public long AssetId { get; set; }
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }
    /// <summary>
    /// ClosingValue should equal OpeningValue minus DepreciationAmount, e.g. 10000 - 1500 = 8500.
    /// </summary>
    public decimal OpeningValue { get; set; }
    public decimal DepreciationAmount { get; set; }
    public decimal ClosingValue { get; set; }

    /// <summary>The Journal voucher auto-created to record this depreciation.</summary>
    public long? VoucherId { get; set; }

    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
