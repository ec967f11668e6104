/*
 * Records the TCS collected on one sales invoice: its category, the taxable base, the rate applied
 * and the resulting amount.
 */
namespace RenreRa.Domain.Entities;

public class TcsCollection
{
	public long Id { get; set; }
	public long CompanyId { get; set; }
	public long FinancialYearId { get; set; }
	public long SalesInvoiceId { get; set; }
	public long CategoryId { get; set; }
	public decimal TaxableBase { get; set; }
	public decimal RateApplied { get; set; }
	public decimal TcsAmount { get; set; }
	public DateTime? CreatedAt { get; set; }
}
