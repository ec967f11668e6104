using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// Query-string filters for the fixed asset register list.
/// </summary>
public sealed class AssetRegisterFilterViewModel
{
    /// <summary>
    /// Null in either filter means that filter is not applied.
    /// </summary>
    public long? CategoryId { get; init; }

    public FixedAssetStatus? Status { get; init; }
}
