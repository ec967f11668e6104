/*
 * Contract for operational reports: cash and bank books, a day book, sales and purchase registers,
 * an item-wise report, stock valuation, stock summary, godown stock and stock ledger, a cost
 * centre report and financial diagnostics. Most reports are scoped to a company and financial year
 * with optional dates and filters.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IReportingService
{
    Task<LedgerReportDto> GetCashBookAsync(long companyId, long financialYearId, long cashLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    Task<BankBookDto> GetBankBookAsync(long companyId, long financialYearId, long bankLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// All day book filters are optional and default to null.
    /// </summary>
    Task<IReadOnlyList<DayBookLineDto>> GetDayBookAsync(long companyId, long financialYearId, DateOnly? fromDate = null, DateOnly? toDate = null, string? voucherTypeCode = null, VoucherStatus? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The register date and status filters are nullable but have no default, so callers must pass
    /// them explicitly.
    /// </summary>
    Task<IReadOnlyList<SalesRegisterRowDto>> GetSalesRegisterAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, VoucherStatus? status, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, VoucherStatus? status, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ItemWiseReportRowDto>> GetItemWiseReportAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// The stock valuation, summary and godown reports take only a company id, with no financial
    /// year or date.
    /// </summary>
    Task<StockValuationReportDto> GetStockValuationReportAsync(long companyId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StockSummaryRowDto>> GetStockSummaryAsync(long companyId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GodownStockRowDto>> GetGodownStockAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The stock ledger is for one item, with an optional godown and date range.
    /// </summary>
    Task<StockLedgerReportDto> GetStockLedgerReportAsync(long companyId, long itemId, long? godownId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CostCentreReportRowDto>> GetCostCentreReportAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Diagnostics are computed as of one date and returned as the same problem records that the
    /// year-end DTOs carry.
    /// </summary>
    Task<IReadOnlyList<DiagnosticProblemDto>> GetFinancialDiagnosticsAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
}
