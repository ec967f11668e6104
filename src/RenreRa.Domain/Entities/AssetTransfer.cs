namespace RenreRa.Domain.Entities;

/// <summary>
/// Records a relocation of an asset across branches / locations.
/// Pure master-record movement — no financial or voucher effect. It exists
/// purely as an audit trail, since those master fields on FixedAsset are
/// otherwise overwritten with no history kept.
/// </summary>
public class AssetTransfer
{
    public long Id { get; set; }
    public long AssetId { get; set; }
    public DateOnly TransferDate { get; set; }

    /// <summary>
    /// Both branch ids are nullable, so a move can be between locations only.
    /// </summary>
    public long? FromBranchId { get; set; }
    public long? ToBranchId { get; set; }
    /// <summary>
    /// Free text, so no foreign key checks that a location exists.
    /// </summary>
    public string? FromLocation { get; set; }
    public string? ToLocation { get; set; }

    public string? Reason { get; set; }

    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
