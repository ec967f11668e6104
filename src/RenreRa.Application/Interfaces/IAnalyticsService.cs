/*
 * Contract for analytics over one company and financial year: customer, supplier and item
 * analytics, profitability, expense analysis, cash flow and funds flow, each narrowed by optional
 * from and to dates, plus a monthly business summary and an MIS dashboard.
 */
using RenreRa.Application.DTOs.Analytics;

namespace RenreRa.Application.Interfaces;

public interface IAnalyticsService
{
    Task<IReadOnlyList<CustomerAnalyticsRowDto>> GetCustomerAnalyticsAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupplierAnalyticsRowDto>> GetSupplierAnalyticsAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Item analytics alone take a topN count in addition to the date range.
    /// </summary>
    Task<IReadOnlyList<ItemAnalyticsRowDto>> GetItemAnalyticsAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, int topN, CancellationToken cancellationToken = default);
    /// <summary>
    /// ProfitabilityGroupBy selects the dimension that profitability rows are grouped by.
    /// </summary>
    Task<IReadOnlyList<ProfitabilityRowDto>> GetProfitabilityAsync(long companyId, long financialYearId, ProfitabilityGroupBy groupBy, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    Task<ExpenseAnalysisDto> GetExpenseAnalysisAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a single monthDate instead of a range, so the month is picked by the date passed in.
    /// </summary>
    Task<MonthlyBusinessSummaryDto> GetMonthlyBusinessSummaryAsync(long companyId, long financialYearId, DateOnly monthDate, CancellationToken cancellationToken = default);
    Task<CashFlowDto> GetCashFlowAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    Task<FundsFlowDto> GetFundsFlowAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other analytics, both dates are required here.
    /// </summary>
    Task<MisDashboardDto> GetMisDashboardAsync(long companyId, long financialYearId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default);
}
