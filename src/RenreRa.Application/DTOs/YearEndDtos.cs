/*
 * Immutable records that carry year-end results between layers: a pre-close check, the outcome of
 * closing or reopening a year, carry-forward counts, a period lock, and an audit report that
 * bundles the year's statements and tax totals with any diagnostic problems.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.Reporting;

namespace RenreRa.Application.DTOs.YearEnd;

// CanClose is false while any problem has Critical impact.
public sealed record PreCloseCheckDto(FinancialYearDto FinancialYear, IReadOnlyList<DiagnosticProblemDto> Problems, bool CanClose);

public sealed record CloseFinancialYearResultDto(long FinancialYearId, bool Closed);

public sealed record ReopenFinancialYearResultDto(long FinancialYearId, bool Reopened);

// PlNetProfit is null when nothing was rolled into retained earnings.
public sealed record CarryForwardResultDto(int LedgerCount, decimal? PlNetProfit, bool OpeningTrialBalanceBalanced);

/// <summary>
/// A lock covers one date range inside one financial year; LockedBy is always set, while LockedAt
/// and all unlock fields are nullable.
/// </summary>
public sealed record PeriodLockDto(long Id, long CompanyId, long FinancialYearId, DateOnly PeriodStart, DateOnly PeriodEnd, bool IsActive, long LockedBy, DateTime? LockedAt, long? UnlockedBy, DateTime? UnlockedAt);

/// <summary>
/// Pairs the trial balance, profit and loss and balance sheet with single decimal totals for stock,
/// receivables, payables, GST, TDS and TCS.
/// </summary>
public sealed record YearEndAuditReportDto(FinancialYearDto FinancialYear, TrialBalanceDto TrialBalance, ProfitAndLossDto ProfitAndLoss, BalanceSheetDto BalanceSheet, decimal StockValue, decimal Receivables, decimal Payables, decimal GstTaxable, decimal GstTax, decimal TdsTotal, decimal TcsTotal, IReadOnlyList<DiagnosticProblemDto> Problems);
