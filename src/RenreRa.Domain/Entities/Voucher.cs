/*
 * A journal voucher header: company, year, optional branch, type, date, status and totals. It also
 * records who created, posted or cancelled it and when, plus an optional idempotency key and a
 * link to the voucher it reverses.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class Voucher
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    /// <summary>
    /// Restrict foreign key to Branch, so a branch used by vouchers cannot be deleted.
    /// </summary>
    public long? BranchId { get; set; }
    public long VoucherTypeId { get; set; }
    /// <summary>Null until the voucher is posted.</summary>
    public string? VoucherNumber { get; set; }
    public DateOnly VoucherDate { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Narration { get; set; }
    public VoucherStatus Status { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public string? IdempotencyKey { get; set; }
    public long? ReversalOfVoucherId { get; set; }
    public long CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public long? PostedBy { get; set; }
    public DateTime? PostedAt { get; set; }
    public long? CancelledBy { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
}
