/*
 * Declares year-end work for a company: a pre-close check, closing and reopening a financial year,
 * and carrying opening balances from one year to another. It also covers locking and unlocking
 * date ranges, listing locks, and an audit report for a year.
 */
using RenreRa.Application.DTOs.YearEnd;

namespace RenreRa.Application.Interfaces;

public interface IYearEndService
{
    Task<PreCloseCheckDto> GetPreCloseCheckAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
    Task<CloseFinancialYearResultDto> CloseFinancialYearAsync(long companyId, long financialYearId, long userId, string? ipAddress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reopening requires a reason, while closing takes none; both accept an optional client IP
    /// address.
    /// </summary>
    Task<ReopenFinancialYearResultDto> ReopenFinancialYearAsync(long companyId, long financialYearId, long userId, string reason, string? ipAddress = null, CancellationToken cancellationToken = default);
    Task<CarryForwardResultDto> CarryForwardOpeningBalancesAsync(long companyId, long fromFinancialYearId, long toFinancialYearId, long userId, CancellationToken cancellationToken = default);
    Task<long> LockPeriodAsync(long companyId, long financialYearId, DateOnly periodStart, DateOnly periodEnd, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlocking takes only the lock id and the user, with no company or year.
    /// </summary>
    Task UnlockPeriodAsync(long lockId, long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PeriodLockDto>> ListPeriodLocksAsync(long companyId, CancellationToken cancellationToken = default);
    Task<YearEndAuditReportDto> GetYearEndAuditReportAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
}
