/*
 * Contract for the core accounting reports, each scoped to a company and financial year: a ledger
 * report over an optional date range, and a trial balance, profit and loss, balance sheet and
 * party outstanding list, each computed as of one date.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IAccountingReportService
{
    Task<LedgerReportDto> GetLedgerReportAsync(long companyId, long financialYearId, long ledgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    Task<TrialBalanceDto> GetTrialBalanceAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    Task<ProfitAndLossDto> GetProfitAndLossAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    Task<BalanceSheetDto> GetBalanceSheetAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// The LedgerType argument chooses which kind of party ledger the outstanding list covers.
    /// </summary>
    Task<IReadOnlyList<PartyOutstandingDto>> GetPartyOutstandingAsync(long companyId, long financialYearId, LedgerType ledgerType, DateOnly asOfDate, CancellationToken cancellationToken = default);
}
