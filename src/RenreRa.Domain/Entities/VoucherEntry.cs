using RenreRa.Domain.Enums;

namespace RenreRa.Domain.Entities;

/// <summary>One ledger line of a voucher; company, year and date are copied from the voucher.</summary>
public class VoucherEntry
{
    public long Id { get; set; }
    public long VoucherId { get; set; }
    public long CompanyId { get; set; }
    public long FinancialYearId { get; set; }
    public DateOnly VoucherDate { get; set; }
    public short LineNo { get; set; }
    public long LedgerId { get; set; }
    public BalanceType EntryType { get; set; }
    public decimal Amount { get; set; }
    public string? Narration { get; set; }
    public long? CostCentreId { get; set; }
    public VoucherStatus Status { get; set; }
    public DateTime? CreatedAt { get; set; }
}
