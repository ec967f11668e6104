/*
 * A TDS deduction for a deductee ledger under a section in one financial year. It records the
 * base, rate and amount, optional payment and voucher links, and a status.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class TdsDeduction
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    public long? PaymentId { get; set; }
    public long SectionId { get; set; }
    public long DeducteeLedgerId { get; set; }
    public decimal TaxableBase { get; set; }
    /// <summary>
    /// RateApplied maps to decimal(5,2) and the amounts to decimal(15,2) through the context's
    /// naming pass.
    /// </summary>
    public decimal RateApplied { get; set; }
    public decimal TdsAmount { get; set; }
    public long? VoucherId { get; set; }
    public TdsDeductionStatus Status { get; set; }
    /// <summary>Challan details stay null until the tax is deposited.</summary>
    public string? ChallanNumber { get; set; }
    public DateOnly? ChallanDate { get; set; }
    public DateOnly? DepositedDate { get; set; }
    public DateTime? CreatedAt { get; set; }
}
