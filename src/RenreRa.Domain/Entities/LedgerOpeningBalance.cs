/*
 * Records one ledger's opening amount for a company's financial year, with BalanceType giving its
 * side, a carried-forward flag and an optional migration batch link.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

public class LedgerOpeningBalance
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    public long LedgerId { get; set; }
    public decimal Amount { get; set; }
    public BalanceType BalanceType { get; set; }
    public bool IsCarriedForward { get; set; }
    public long? MigrationBatchId { get; set; }
    public DateTime? CreatedAt { get; set; }
}
