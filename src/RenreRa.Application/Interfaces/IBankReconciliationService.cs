/*
 * Contract for reconciling a bank ledger against imported statements. Column mappings are saved
 * per company, and file text is either previewed or imported against a mapping. Statement lines
 * are then matched to vouchers automatically or by hand, confirmed, excluded or unmatched, a bank
 * charge can be recorded from a line, and reports cover reconciliation as of a date and a cheque
 * register.
 */
using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Application.Interfaces;

public interface IBankReconciliationService
{
    Task<IReadOnlyList<BankImportMappingDto>> ListImportMappingsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> SaveImportMappingAsync(long companyId, SaveBankImportMappingRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Preview is synchronous and takes no company or ledger, working only on the file text and
    /// mapping; previewLimit defaults to 20.
    /// </summary>
    ImportPreviewResult PreviewImport(string fileText, BankColumnMapping mapping, int previewLimit = 20);
    Task<ImportStatementResult> ImportStatementAsync(long companyId, long bankLedgerId, string fileText, BankColumnMapping mapping, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// status is an optional string filter; null leaves it unfiltered by default.
    /// </summary>
    Task<IReadOnlyList<BankStatementLineDto>> ListStatementLinesAsync(long companyId, long bankLedgerId, string? status = null, CancellationToken cancellationToken = default);
    Task<AutoMatchResult> AutoMatchAsync(long companyId, long bankLedgerId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The line-level actions take only a line id and return no result.
    /// </summary>
    Task ConfirmMatchAsync(long lineId, CancellationToken cancellationToken = default);
    Task ManualMatchAsync(long lineId, long voucherId, CancellationToken cancellationToken = default);
    Task ExcludeLineAsync(long lineId, CancellationToken cancellationToken = default);
    Task UnmatchLineAsync(long lineId, CancellationToken cancellationToken = default);
    Task<ReconciliationReportDto> GetReconciliationReportAsync(long companyId, long financialYearId, long bankLedgerId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    Task<RecordBankChargeResult> RecordBankChargeFromLineAsync(long lineId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// direction and status are optional string filters, and pdcOnly defaults to false.
    /// </summary>
    Task<IReadOnlyList<ChequeRegisterRowDto>> ListChequesAsync(long companyId, string? direction = null, string? status = null, bool pdcOnly = false, CancellationToken cancellationToken = default);
}
