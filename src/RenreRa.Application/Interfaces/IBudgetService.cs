/*
 * Contract for creating a budget and comparing budgets with actuals for a company and financial
 * year, optionally within a date range.
 */
using RenreRa.Application.DTOs.Budgets;

namespace RenreRa.Application.Interfaces;

public interface IBudgetService
{
    Task<long> CreateBudgetAsync(CreateBudgetRequest request, long? userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BudgetVsActualRowDto>> GetBudgetVsActualAsync(long companyId, long financialYearId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
}
