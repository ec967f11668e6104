using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// Each asset category holds the defaults that pre-fill assets created in it.
/// </summary>
public class AssetCategory
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;

    // ── Default accounting targets — pre-fill the asset form ────────────────
    public long? AssetLedgerId { get; set; }
    /// <summary>
    /// These ledger ids are only defaults, so an asset may point at other ledgers.
    /// </summary>
    public long? AccumulatedDepreciationLedgerId { get; set; }
    public long? DepreciationExpenseLedgerId { get; set; }

    // ── Defaults applied when a new asset is created in this category ───────
    public DepreciationMethod DefaultDepreciationMethod { get; set; }
    /// <summary>
    /// Null means the category supplies no default rate, which suits methods that need none.
    /// </summary>
    public decimal? DefaultDepreciationRate { get; set; }

    public bool IsActive { get; set; } = true;
}
