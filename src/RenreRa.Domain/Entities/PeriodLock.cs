/*
 * Marks a date range within a company's financial year as locked, recording who locked it and who
 * unlocked it; IsActive starts true.
 */
namespace RenreRa.Domain.Entities;

public class PeriodLock
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public DateOnly PeriodStart { get; set; }
	public DateOnly PeriodEnd { get; set; }
	public long LockedBy { get; set; }
	public DateTime? LockedAt { get; set; }
	public long? UnlockedBy { get; set; }
	public DateTime? UnlockedAt { get; set; }
	public bool IsActive { get; set; } = true;
}
