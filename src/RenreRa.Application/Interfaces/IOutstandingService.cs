/*
 * Contract for receivables and payables. It lists outstanding invoices per customer or supplier,
 * fetches one invoice's outstanding, and checks a new invoice amount against a customer's credit
 * limit. It also reconciles outstanding by party type, builds ageing reports as of a date and
 * party statements over an optional range, and produces collection and payment-due dashboards and
 * bulk payment beneficiaries.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IOutstandingService
{
    /// <summary>
    /// customerId null leaves the customer unfiltered, settled invoices are left out unless
    /// includeSettled is true, and asOfDate is optional.
    /// </summary>
    Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListCustomerOutstandingAsync(long companyId, long financialYearId, long? customerId = null, bool includeSettled = false, DateOnly? asOfDate = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyInvoiceOutstandingDto>> ListSupplierOutstandingAsync(long companyId, long financialYearId, long? supplierId = null, bool includeSettled = false, DateOnly? asOfDate = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The sales and purchase lookups return nullable results, so callers must handle an absent
    /// invoice.
    /// </summary>
    Task<InvoiceOutstandingDto?> GetInvoiceOutstandingAsync(long salesInvoiceId, CancellationToken cancellationToken = default);
    Task<PurchaseInvoiceOutstandingDto?> GetPurchaseInvoiceOutstandingAsync(long purchaseInvoiceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no value; it takes the customer ledger and the amount of the new invoice.
    /// </summary>
    Task EnsureWithinCreditLimitAsync(long companyId, long customerLedgerId, decimal newInvoiceAmount, CancellationToken cancellationToken = default);
    /// <summary>
    /// LedgerType picks the party side to reconcile, as of one date.
    /// </summary>
    Task<IReadOnlyList<OutstandingReconciliationRowDto>> GetOutstandingReconciliationAsync(long companyId, long financialYearId, LedgerType partyType, DateOnly asOfDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Customer and supplier ageing share the AgeingReportDto shape and both need an asOfDate.
    /// </summary>
    Task<AgeingReportDto> GetCustomerAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    Task<AgeingReportDto> GetSupplierAgeingAsync(long companyId, long financialYearId, DateOnly asOfDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Statements reuse LedgerReportDto and take a party ledger id with an optional date range.
    /// </summary>
    Task<LedgerReportDto> GetCustomerStatementAsync(long companyId, long financialYearId, long customerLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    Task<LedgerReportDto> GetSupplierStatementAsync(long companyId, long financialYearId, long supplierLedgerId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);
    Task<OutstandingDashboardDto> GetCollectionDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
    Task<OutstandingDashboardDto> GetPaymentDueDashboardAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Beneficiaries are built from a list of purchase invoice ids within one company.
    /// </summary>
    Task<IReadOnlyList<BulkPaymentBeneficiaryDto>> GetBulkPaymentBeneficiariesAsync(long companyId, IReadOnlyList<long> purchaseInvoiceIds, CancellationToken cancellationToken = default);
}
