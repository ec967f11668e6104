/*
 * Contract for fixed assets over their lifetime: asset categories, creating an asset, then
 * capitalising it, running depreciation, transferring and disposing of it, and reports for the
 * asset register, depreciation and one asset's history. Actions on an existing asset are addressed
 * by asset id and take the acting user.
 */
using RenreRa.Application.DTOs.FixedAssets;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IFixedAssetService
{
    Task<IReadOnlyList<AssetCategoryDto>> ListAssetCategoriesAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateAssetCategoryAsync(long companyId, CreateAssetCategoryRequest request, CancellationToken cancellationToken = default);
    Task<long> CreateAssetAsync(CreateFixedAssetRequest request, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Capitalising, depreciating and disposing each take an optional ipAddress and return a result
    /// record, unlike TransferAssetAsync, which returns nothing.
    /// </summary>
    Task<CapitalizeAssetResult> CapitalizeAssetAsync(long assetId, CapitalizeAssetRequest request, long userId, string? ipAddress = null, CancellationToken cancellationToken = default);
    Task<RunDepreciationResult> RunDepreciationAsync(long assetId, RunDepreciationRequest request, long userId, string? ipAddress = null, CancellationToken cancellationToken = default);
    Task TransferAssetAsync(long assetId, TransferAssetRequest request, long userId, CancellationToken cancellationToken = default);
    Task<DisposeAssetResult> DisposeAssetAsync(long assetId, DisposeAssetRequest request, long userId, string? ipAddress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Category, branch and status filters are optional and default to null.
    /// </summary>
    Task<IReadOnlyList<AssetRegisterRowDto>> GetAssetRegisterAsync(long companyId, long? categoryId = null, long? branchId = null, FixedAssetStatus? status = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DepreciationReportRowDto>> GetDepreciationReportAsync(long companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable result, so callers must handle an absent asset.
    /// </summary>
    Task<AssetWithHistoryDto?> GetAssetWithHistoryAsync(long assetId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AssetListItemDto>> ListAssetsAsync(long companyId, CancellationToken cancellationToken = default);
}
