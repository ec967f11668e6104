/*
 * Contract for setting up a company and its books. It lists and creates companies, reads and
 * updates company settings and uploads a logo. Within a company it manages financial years,
 * account groups (as a tree or a flat list), ledgers and their opening balances per financial
 * year, and it lists voucher types and vouchers. Creation methods return the new record's id as a
 * long.
 */
using RenreRa.Application.DTOs.Masters;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface ICompanySetupService
{
    Task<IReadOnlyList<CompanyDto>> ListCompaniesAsync(CancellationToken cancellationToken = default);
    Task<long> CreateCompanyAsync(CreateCompanyRequest request, long? userId, CancellationToken cancellationToken = default);
    Task<CompanySettingsDto> GetCompanySettingsAsync(long companyId, CancellationToken cancellationToken = default);
    Task UpdateCompanySettingsAsync(long companyId, UpdateCompanySettingsRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The upload takes the content stream with its file name, content type and length, and returns
    /// a string.
    /// </summary>
    Task<string> UploadCompanyLogoAsync(long companyId, Stream content, string fileName, string contentType, long contentLength, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FinancialYearDto>> ListFinancialYearsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateFinancialYearAsync(long companyId, CreateFinancialYearRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Account groups come in two shapes: the tree form here and the flat list below, with the same
    /// DTO type.
    /// </summary>
    Task<IReadOnlyList<AccountGroupDto>> ListAccountGroupTreeAsync(long companyId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountGroupDto>> ListAccountGroupsFlatAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateAccountGroupAsync(long companyId, CreateAccountGroupRequest request, long? userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LedgerDto>> ListLedgersAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateLedgerAsync(long companyId, CreateLedgerRequest request, long? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// An opening balance is set per ledger and per financial year as an amount with a BalanceType,
    /// not as a signed number.
    /// </summary>
    Task SetLedgerOpeningBalanceAsync(long companyId, long financialYearId, long ledgerId, decimal amount, BalanceType balanceType, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VoucherTypeDto>> ListVoucherTypesAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// status and voucherTypeCode are optional filters that default to null.
    /// </summary>
    Task<IReadOnlyList<VoucherListItemDto>> ListVouchersAsync(long companyId, long financialYearId, VoucherStatus? status = null, string? voucherTypeCode = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a nullable result, so callers must handle an absent voucher.
    /// </summary>
    Task<VoucherWithEntriesDto?> GetVoucherWithEntriesAsync(long voucherId, CancellationToken cancellationToken = default);
}
