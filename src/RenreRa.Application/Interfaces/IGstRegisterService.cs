/*
 * Contract for fetching a company's GST register rows and totals for a financial year, optionally
 * within a date range.
 */
namespace RenreRa.Application.Interfaces;

public interface IGstRegisterService
{
    Task<GstRegisterResult> GetGstRegisterAsync(long companyId, long financialYearId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
}
