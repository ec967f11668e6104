/*
 * Records one dated run of a recurring journal and the voucher it produced, if any.
 */
namespace RenreRa.Domain.Entities;

public class RecurringJournalRun
{
	public long Id { get; set; }
	public long RecurringJournalId { get; set; }
	public DateOnly RunDate { get; set; }
	public long? VoucherId { get; set; }
	public DateTime? CreatedAt { get; set; }
}
