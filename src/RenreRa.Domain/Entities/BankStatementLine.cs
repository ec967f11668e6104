/*
 * Holds one imported bank-statement row for a company's bank ledger. It carries its import batch
 * tag, transaction and value dates, debit and credit amounts, an optional running balance, and its
 * matching state.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class BankStatementLine
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long BankLedgerId { get; set; }
    public string ImportBatch { get; set; } = string.Empty;
    public DateOnly TxnDate { get; set; }
    public DateOnly? ValueDate { get; set; }
    public string? Description { get; set; }
    public string Reference { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal? Balance { get; set; }
    public BankStatementLineStatus Status { get; set; }
    /// <summary>
    /// Confidence and matched voucher are both nullable, so a line can carry a status without
    /// either being filled.
    /// </summary>
    public MatchConfidence? MatchConfidence { get; set; }
    public long? MatchedVoucherId { get; set; }
    public long? ImportedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
}
