/*
 * Defines a journal template, kept as JSON text, that repeats at a set frequency from StartDate up
 * to an optional EndDate, with NextRunDate and LastGeneratedDate tracking where the schedule
 * stands.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class RecurringJournal
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public string Name { get; set; } = string.Empty;
	public RecurringJournalFrequency Frequency { get; set; }
	public DateOnly StartDate { get; set; }
	public DateOnly? EndDate { get; set; }
	public DateOnly NextRunDate { get; set; }
	/// <summary>
	/// Defaults to an empty JSON array, so a new template has no entries.
	/// </summary>
	public string TemplateEntriesJson { get; set; } = "[]";
	public bool AutoPost { get; set; }
	public bool IsActive { get; set; } = true;
	public string? Narration { get; set; }
	public DateOnly? LastGeneratedDate { get; set; }
	public long? CreatedBy { get; set; }
	public DateTime? CreatedAt { get; set; }
}
