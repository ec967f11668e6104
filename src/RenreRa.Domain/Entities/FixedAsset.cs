/*
 * Holds the master record of a company's fixed asset. It carries the asset's category and code,
 * its acquisition figures, location metadata, depreciation plan and lifecycle status, and a link
 * to the voucher recording its capitalization.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class FixedAsset
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long CategoryId { get; set; }
    public string AssetCode { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;

    // ── Acquisition details ──────────────────────────────────────────────
    public DateOnly PurchaseDate { get; set; }
    /// <summary>
    /// CapitalizationDate may be null, while PurchaseDate is always set.
    /// </summary>
    public DateOnly? CapitalizationDate { get; set; }
    public long? SupplierLedgerId { get; set; }
    public string? InvoiceReference { get; set; }
    public decimal PurchaseValue { get; set; }
    public decimal GstAmount { get; set; }
    /// <summary>
    /// Nullable, unlike PurchaseValue and GstAmount, which default to zero, so the capitalized
    /// amount can be left unset.
    /// </summary>
    public decimal? CapitalizedValue { get; set; }

    // ── Location / allocation (metadata only — not a ledger dimension) ───
    public string? Location { get; set; }
    public long? BranchId { get; set; }
    public long? CostCentreId { get; set; }

    // ── Depreciation plan ────────────────────────────────────────────────
    public decimal UsefulLifeYears { get; set; }
    public DepreciationMethod DepreciationMethod { get; set; }
    public decimal? DepreciationRate { get; set; }             // required for DecliningBalance only
    /// <summary>
    /// Defaults to zero when not set.
    /// </summary>
    public decimal ResidualValue { get; set; }

    // ── Lifecycle state ──────────────────────────────────────────────────
    public FixedAssetStatus Status { get; set; }
    /// <summary>
    /// Null on a new instance until a voucher id is assigned.
    /// </summary>
    public long? CapitalizationVoucherId { get; set; }

    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
