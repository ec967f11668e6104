/*
 * Declares TDS and TCS operations side by side. On each side, masters are listed and created per
 * company, and a tax amount is calculated for a ledger, taxable base and transaction date within a
 * financial year. A deduction or collection is then recorded, and report rows are read for a year
 * with an optional date window.
 */
using RenreRa.Application.DTOs.Statutory;

namespace RenreRa.Application.Interfaces;

public interface IStatutoryService
{
    Task<IReadOnlyList<TdsSectionDto>> ListTdsSectionsAsync(long companyId, bool activeOnly = true, CancellationToken cancellationToken = default);
    Task<long> CreateTdsSectionAsync(long companyId, CreateTdsSectionRequest request, CancellationToken cancellationToken = default);
    Task<TdsCalculationResult> CalculateTdsAsync(long companyId, long financialYearId, long sectionId, long deducteeLedgerId, decimal taxableBase, DateOnly txnDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recording a TDS deduction returns a long, whereas RecordTcsCollectionAsync returns nothing,
    /// so only this side hands a value back to its caller.
    /// </summary>
    Task<long> RecordTdsDeductionAsync(RecordTdsDeductionRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TdsReportRowDto>> GetTdsReportAsync(long companyId, long financialYearId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters with enabledOnly where the TDS list uses activeOnly; both flags default to true.
    /// </summary>
    Task<IReadOnlyList<TcsCategoryDto>> ListTcsCategoriesAsync(long companyId, bool enabledOnly = true, CancellationToken cancellationToken = default);
    Task<long> CreateTcsCategoryAsync(long companyId, CreateTcsCategoryRequest request, CancellationToken cancellationToken = default);
    Task<TcsCalculationResult> CalculateTcsAsync(long companyId, long financialYearId, long categoryId, long customerLedgerId, decimal taxableBase, DateOnly txnDate, CancellationToken cancellationToken = default);
    Task RecordTcsCollectionAsync(RecordTcsCollectionRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TcsReportRowDto>> GetTcsReportAsync(long companyId, long financialYearId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
}
