/*
 * Declares voucher creation, posting and cancellation with the acting user's id, plus a check that
 * a company and financial year are open.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Domain.Entities;

namespace RenreRa.Application.Interfaces;

public interface IVoucherService
{
    Task<CreateVoucherResult> CreateVoucherAsync(CreateVoucherRequest request, long userId, CancellationToken cancellationToken = default);
    Task<PostVoucherResult> PostVoucherAsync(long voucherId, long userId, CancellationToken cancellationToken = default);
    Task<CancelVoucherResult> CancelVoucherAsync(long voucherId, long userId, string reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns both the Company and the FinancialYear as a tuple, so a caller gets the loaded
    /// entities from the same call that checks them.
    /// </summary>
    Task<(Company, FinancialYear)> AssertCompanyAndFyOpenAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
}
