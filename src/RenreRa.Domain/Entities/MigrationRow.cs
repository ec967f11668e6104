/*
 * Carries one imported row of a batch, numbered by RowNo, with its match and validation results,
 * any error and warning text, and the entity and voucher ids set once the row is committed.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class MigrationRow
{
	public long Id { get; set; }
	public long BatchId { get; set; }
	public int RowNo { get; set; }
	public string RawData { get; set; } = "{}";
	public MigrationRowMatchStatus MatchStatus { get; set; } = MigrationRowMatchStatus.New;
	public long? MatchedEntityId { get; set; }
	public MigrationRowValidationStatus ValidationStatus { get; set; } = MigrationRowValidationStatus.Valid;
	public string? Errors { get; set; }
	public string? Warnings { get; set; }
	public long? CommittedEntityId { get; set; }
	public long? CommittedVoucherId { get; set; }
	/// <summary>
	/// Set from the UTC clock when the object is constructed.
	/// </summary>
	public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
