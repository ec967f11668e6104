using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>
/// One row per cheque received or issued under the "Bank only + Cheque Register"
/// policy: a ledger line is always posted to the actual bank account
/// immediately; this register adds a separate cheque-level lifecycle driven
/// purely from Receipt/Payment's existing Cheque/UPI/NEFT/RTGS method,
/// instead of ever routing funds through an intermediate cheque-clearance
/// ledger balance.
/// </summary>
public class Cheque
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public ChequeDirection Direction { get; set; }
    public string ChequeNumber { get; set; } = string.Empty;
    public DateOnly ChequeDate { get; set; }
    public string? BankName { get; set; }
    public long PartyLedgerId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Post-dated cheque; the company's PDC receivable and payable ledgers exist alongside this
    /// flag.
    /// </summary>
    public bool IsPdc { get; set; }
    public ChequeStatus Status { get; set; }

    /// <summary>Polymorphic — denormalized (direction + source_type + source_id + party_ledger_id)
    /// so no UNION ALL view of Receipt/Payment is ever needed.</summary>
    public string SourceType { get; set; } = string.Empty;   // "Receipt" or "Payment"
    /// <summary>
    /// Points at a Receipt or a Payment row depending on SourceType; no foreign key can enforce
    /// that.
    /// </summary>
    public long SourceId { get; set; }

    /// <summary>The Contra voucher posted when this cheque actually clears
    /// (Bank Deposit for a received cheque, Bank Withdrawal/Transfer for an
    /// issued one). null until then.</summary>
    public long? ClearingVoucherId { get; set; }

    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
