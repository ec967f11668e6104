/*
 * Immutable request, result and report records for vouchers, recurring journals and the ledger,
 * trial balance, profit and loss, balance sheet and party outstanding reports. Requests use
 * init-only properties, so a caller sets them once in an object initializer. List properties start
 * as empty lists rather than null, so a request with no lines still has a usable Entries or
 * TemplateEntries. Report records nest: a ledger report wraps its lines between an opening and a
 * closing LedgerBalanceDto, and a trial balance holds its rows beside one totals record.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Accounting;

/// <summary>
/// One line of a voucher. EntryType gives the side that Amount is booked on. CostCentreId and
/// Narration are optional for each line, separate from the voucher-level Narration.
/// </summary>
public sealed record VoucherEntryInput
{
    public long LedgerId { get; init; }
    public BalanceType EntryType { get; init; }
    public decimal Amount { get; init; }
    public string? Narration { get; init; }
    public long? CostCentreId { get; init; }
}

public sealed record CreateVoucherRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long? BranchId { get; init; }
    /// <summary>
    /// Defaults to an empty string, never null, so an unset code reaches the handler as "".
    /// </summary>
    public string VoucherTypeCode { get; init; } = string.Empty;
    public DateOnly VoucherDate { get; init; }
    public string? Narration { get; init; }
    public string? ReferenceNumber { get; init; }
    /// <summary>
    /// Starts as an empty list, so a request built without entries has zero lines rather than a
    /// null list.
    /// </summary>
    public List<VoucherEntryInput> Entries { get; init; } = new();
    /// <summary>
    /// Nullable, so a request may be sent without a key; CreateVoucherResult carries an
    /// IdempotentReplay flag beside the new id.
    /// </summary>
    public string? IdempotencyKey { get; init; }
}

public sealed record CreateVoucherResult(long Id, bool IdempotentReplay);

public sealed record PostVoucherResult(long VoucherId, string VoucherNumber);

/// <summary>
/// Carries two vouchers: the cancelled one by id, and a separate reversal voucher with its own id
/// and number.
/// </summary>
public sealed record CancelVoucherResult(long VoucherId, long ReversalVoucherId, string ReversalNumber);

/// <summary>
/// Narrower than VoucherEntryInput: a template line has no narration or cost centre.
/// </summary>
public sealed record JournalEntryInput
{
    public long LedgerId { get; init; }
    public BalanceType EntryType { get; init; }
    public decimal Amount { get; init; }
}

public sealed record CreateRecurringJournalRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public string Name { get; init; } = string.Empty;
    public RecurringJournalFrequency Frequency { get; init; }
    public DateOnly StartDate { get; init; }
    /// <summary>
    /// Null means the schedule has no end date.
    /// </summary>
    public DateOnly? EndDate { get; init; }
    public bool AutoPost { get; init; }
    public string? Narration { get; init; }
    public List<JournalEntryInput> TemplateEntries { get; init; } = new();
}

/// <summary>Side is "Dr" or "Cr".</summary>
public sealed record LedgerBalanceDto(decimal Amount, string Side);

public sealed record LedgerReportLineDto
{
    public DateOnly Date { get; init; }
    public long VoucherId { get; init; }
    public string? VoucherNumber { get; init; }
    public string VoucherType { get; init; } = string.Empty;
    public string? Narration { get; init; }
    /// <summary>
    /// Debit and Credit are nullable while Balance is not, so a line can leave one column empty;
    /// BalanceSide holds the side of the running Balance.
    /// </summary>
    public decimal? Debit { get; init; }
    public decimal? Credit { get; init; }
    public decimal Balance { get; init; }
    public string BalanceSide { get; init; } = string.Empty;
}

public sealed record LedgerReportDto
{
    public long LedgerId { get; init; }
    public string LedgerCode { get; init; } = string.Empty;
    public string LedgerName { get; init; } = string.Empty;
    /// <summary>
    /// Initialised with null!, so the property has no real default: code that builds a
    /// LedgerReportDto must set Opening and Closing, or readers get null despite the non-nullable
    /// type.
    /// </summary>
    public LedgerBalanceDto Opening { get; init; } = null!;
    /// <summary>
    /// Defaults to an empty collection, so a ledger with no movements still has a non-null Lines.
    /// </summary>
    public IReadOnlyList<LedgerReportLineDto> Lines { get; init; } = [];
    public LedgerBalanceDto Closing { get; init; } = null!;
}

/// <summary>
/// Keeps debit and credit as separate non-negative-by-shape columns for the opening, current and
/// closing figures, rather than one signed amount each.
/// </summary>
public sealed record TrialBalanceRowDto
{
    public long LedgerId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public decimal OpeningDebit { get; init; }
    public decimal OpeningCredit { get; init; }
    public decimal CurrentDebit { get; init; }
    public decimal CurrentCredit { get; init; }
    public decimal ClosingDebit { get; init; }
    public decimal ClosingCredit { get; init; }
}

public sealed record TrialBalanceTotalsDto
{
    public decimal OpeningDebit { get; init; }
    public decimal OpeningCredit { get; init; }
    public decimal CurrentDebit { get; init; }
    public decimal CurrentCredit { get; init; }
    public decimal ClosingDebit { get; init; }
    public decimal ClosingCredit { get; init; }
}

public sealed record TrialBalanceDto
{
    public IReadOnlyList<TrialBalanceRowDto> Rows { get; init; } = [];
    /// <summary>
    /// Defaults to a fresh totals record with every amount zero.
    /// </summary>
    public TrialBalanceTotalsDto Totals { get; init; } = new();
    public bool Balanced { get; init; }
}

public sealed record ProfitAndLossLineDto(string LedgerName, string GroupName, decimal Amount);

public sealed record ProfitAndLossDto
{
    public IReadOnlyList<ProfitAndLossLineDto> Income { get; init; } = [];
    public IReadOnlyList<ProfitAndLossLineDto> Expense { get; init; } = [];
    public decimal TotalIncome { get; init; }
    public decimal TotalExpense { get; init; }
    public decimal NetProfit { get; init; }
}

public sealed record BalanceSheetLineDto(string LedgerName, string GroupName, decimal Amount);

/// <summary>NetProfit is folded into TotalCapital but has no line in Capital.</summary>
public sealed record BalanceSheetDto
{
    public IReadOnlyList<BalanceSheetLineDto> Assets { get; init; } = [];
    public IReadOnlyList<BalanceSheetLineDto> Liabilities { get; init; } = [];
    public IReadOnlyList<BalanceSheetLineDto> Capital { get; init; } = [];
    public decimal NetProfit { get; init; }
    public decimal TotalAssets { get; init; }
    public decimal TotalLiabilities { get; init; }
    public decimal TotalCapital { get; init; }
    public decimal TotalLiabilitiesSide { get; init; }
    public bool Balanced { get; init; }
}

/// <summary>
/// Amount and Side follow the same amount-plus-side shape as LedgerBalanceDto.
/// </summary>
public sealed record PartyOutstandingDto(long LedgerId, string LedgerCode, string LedgerName, decimal Amount, string Side);
