/*
 * Records for asset categories, fixed assets and their lifecycle: capitalization, periodic
 * depreciation, transfer and disposal, with list, register and history views. A category carries a
 * default depreciation method and rate, and CreateFixedAssetRequest has its own method and rate
 * fields. The capitalize, depreciation and dispose requests each name a FinancialYearId, and their
 * results return the voucher that was produced.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.FixedAssets;

/// <summary>
/// All three ledger ids are nullable, so a category can exist before its ledgers are assigned; the
/// default rate is nullable too.
/// </summary>
public sealed record AssetCategoryDto(long Id, string Name, long? AssetLedgerId, long? AccumulatedDepreciationLedgerId, long? DepreciationExpenseLedgerId, DepreciationMethod DefaultDepreciationMethod, decimal? DefaultDepreciationRate);

public sealed record CreateAssetCategoryRequest
{
    public string Name { get; init; } = string.Empty;
    public long? AssetLedgerId { get; init; }
    public long? AccumulatedDepreciationLedgerId { get; init; }
    public long? DepreciationExpenseLedgerId { get; init; }
    public DepreciationMethod DefaultDepreciationMethod { get; init; }
    public decimal? DefaultDepreciationRate { get; init; }
}

public sealed record CreateFixedAssetRequest
{
    public long CompanyId { get; init; }
    public string AssetCode { get; init; } = string.Empty;
    public string AssetName { get; init; } = string.Empty;
    public long CategoryId { get; init; }
    public DateOnly PurchaseDate { get; init; }
    public long? SupplierLedgerId { get; init; }
    public string? InvoiceReference { get; init; }
    public decimal PurchaseValue { get; init; }
    public decimal GstAmount { get; init; }
    public string? Location { get; init; }
    public long? BranchId { get; init; }
    public long? CostCentreId { get; init; }
    /// <summary>
    /// Decimal rather than int, so a useful life can be a fraction of a year.
    /// </summary>
    public decimal UsefulLifeYears { get; init; }
    public DepreciationMethod DepreciationMethod { get; init; }
    /// <summary>
    /// Nullable, so a request can give a method without a rate.
    /// </summary>
    public decimal? DepreciationRate { get; init; }
    public decimal ResidualValue { get; init; }
}

/// <summary>
/// CapitalizationDate, CapitalizedValue and CapitalizationVoucherId are nullable, so an asset that
/// has not been capitalized carries null in all three.
/// </summary>
public sealed record FixedAssetDto(long Id, string AssetCode, string AssetName, long CategoryId, string CategoryName, DateOnly PurchaseDate, DateOnly? CapitalizationDate, long? SupplierLedgerId, string? InvoiceReference, decimal PurchaseValue, decimal GstAmount, decimal? CapitalizedValue, string? Location, long? BranchId, string? BranchName, long? CostCentreId, decimal UsefulLifeYears, DepreciationMethod DepreciationMethod, decimal? DepreciationRate, decimal ResidualValue, FixedAssetStatus Status, long? CapitalizationVoucherId);

public sealed record AssetListItemDto(long Id, string AssetCode, string AssetName, string CategoryName, DateOnly PurchaseDate, decimal PurchaseValue, DepreciationMethod DepreciationMethod, FixedAssetStatus Status);

public sealed record AssetCurrentValueDto(FixedAssetDto Asset, decimal AccumulatedDepreciation, decimal NetBookValue);

public sealed record AssetDepreciationEntryDto(long Id, DateOnly PeriodStart, DateOnly PeriodEnd, decimal OpeningValue, decimal DepreciationAmount, decimal ClosingValue, long? VoucherId);

public sealed record AssetTransferDto(long Id, DateOnly TransferDate, long? FromBranchId, long? ToBranchId, string? FromLocation, string? ToLocation, string? Reason);

/// <summary>
/// Records the figures taken at the moment of disposal: cost, accumulated depreciation, net book
/// value, sale proceeds and the resulting GainLoss. VoucherId is nullable.
/// </summary>
public sealed record AssetDisposalDto(long Id, DateOnly DisposalDate, AssetDisposalType DisposalType, decimal SaleProceeds, decimal CostAtDisposal, decimal AccumulatedDepreciationAtDisposal, decimal NetBookValue, decimal GainLoss, long? VoucherId, string? Reason);

/// <summary>
/// Depreciation and Transfers are mutable Lists. Disposal is null when the asset has no disposal
/// record.
/// </summary>
public sealed record AssetWithHistoryDto(FixedAssetDto Asset, List<AssetDepreciationEntryDto> Depreciation, List<AssetTransferDto> Transfers, AssetDisposalDto? Disposal, decimal NetBookValue);

public sealed record AssetRegisterRowDto(long Id, string AssetCode, string AssetName, string CategoryName, DateOnly PurchaseDate, string? Location, FixedAssetStatus Status, decimal? CapitalizedValue, decimal AccumulatedDepreciation, decimal NetBookValue);

public sealed record DepreciationReportRowDto(long AssetId, string AssetCode, string AssetName, decimal OpeningValue, decimal Depreciation, decimal ClosingValue);

/// <summary>
/// Nullable, so the request may leave out an explicit capitalized amount.
/// </summary>
public sealed record CapitalizeAssetRequest(DateOnly CapitalizationDate, long FinancialYearId, decimal? CapitalizedValue);

public sealed record CapitalizeAssetResult(long AssetId, long VoucherId);

public sealed record RunDepreciationRequest(DateOnly PeriodStart, DateOnly PeriodEnd, long FinancialYearId);

/// <summary>
/// VoucherId and ClosingValue are nullable, so a run for an asset can report a depreciation amount
/// with no voucher. FullyDepreciated is a separate flag.
/// </summary>
public sealed record RunDepreciationResult(long AssetId, long? VoucherId, decimal Depreciation, decimal? ClosingValue, bool FullyDepreciated);

public sealed record TransferAssetRequest(DateOnly TransferDate, long? ToBranchId, string? ToLocation, string? Reason);

/// <summary>
/// ReceiptLedgerId is nullable, so a disposal request need not name the ledger that receives the
/// proceeds.
/// </summary>
public sealed record DisposeAssetRequest(DateOnly DisposalDate, AssetDisposalType DisposalType, decimal SaleProceeds, long FinancialYearId, long? ReceiptLedgerId, string? Reason);

public sealed record DisposeAssetResult(long AssetId, long VoucherId, decimal NetBookValue, decimal GainLoss);
