/*
 * Masters, calculations and reports for TDS and TCS. A section or category defines a rate, a
 * threshold and an effective date range. A calculation result reports whether tax applies and the
 * amount and rate used, or a reason otherwise. A record request stores the deduction or collection
 * against a payment or sales invoice, and the report rows total taxable bases and tax by deductee
 * or ledger.
 */
namespace RenreRa.Application.DTOs.Statutory;

// DeducteeType is the TdsDeducteeType name; null means any deductee.
public sealed record TdsSectionDto(long Id, string SectionCode, string NatureOfPayment, decimal Rate, decimal ThresholdAmount, string? DeducteeType, DateOnly EffectiveFrom, DateOnly? EffectiveUntil, bool IsActive);

public sealed record CreateTdsSectionRequest
{
    public string SectionCode { get; init; } = string.Empty;
    public string NatureOfPayment { get; init; } = string.Empty;
    public decimal Rate { get; init; }
    public decimal ThresholdAmount { get; init; }
    /// <summary>
    /// Passed as a plain string rather than the enum; null leaves the section open to any deductee.
    /// </summary>
    public string? DeducteeType { get; init; }
    public DateOnly EffectiveFrom { get; init; }
    /// <summary>
    /// Nullable end date, so a section can stay in force with no end date.
    /// </summary>
    public DateOnly? EffectiveUntil { get; init; }
}

/// <summary>
/// Reason is nullable, so a result can carry no explanation, whether or not tax applies.
/// </summary>
public sealed record TdsCalculationResult(bool Applicable, decimal TdsAmount, decimal RateApplied, string? Reason);

/// <summary>
/// The caller supplies base, rate and amount together, so all three are recorded as given.
/// </summary>
public sealed record RecordTdsDeductionRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long PaymentId { get; init; }
    public long SectionId { get; init; }
    public long DeducteeLedgerId { get; init; }
    public decimal TaxableBase { get; init; }
    public decimal RateApplied { get; init; }
    public decimal TdsAmount { get; init; }
    public long VoucherId { get; init; }
}

/// <summary>
/// Pending sits beside TdsAmount and Deposited per deductee and section.
/// </summary>
public sealed record TdsReportRowDto(long DeducteeLedgerId, string DeducteeName, string SectionCode, string NatureOfPayment, decimal TaxableBase, decimal TdsAmount, decimal Deposited, decimal Pending);

/// <summary>
/// Same date-range shape as TdsSectionDto, but with no deductee filter.
/// </summary>
public sealed record TcsCategoryDto(long Id, string CategoryCode, string Description, decimal Rate, decimal ThresholdAmount, DateOnly EffectiveFrom, DateOnly? EffectiveUntil, bool IsActive);

public sealed record CreateTcsCategoryRequest
{
    public string CategoryCode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public decimal Rate { get; init; }
    public decimal ThresholdAmount { get; init; }
    public DateOnly EffectiveFrom { get; init; }
    public DateOnly? EffectiveUntil { get; init; }
}

public sealed record TcsCalculationResult(bool Applicable, decimal TcsAmount, decimal RateApplied, string? Reason);

/// <summary>
/// Ties the collection to a sales invoice, where the TDS request ties to a payment and a voucher.
/// </summary>
public sealed record RecordTcsCollectionRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public long SalesInvoiceId { get; init; }
    public long CategoryId { get; init; }
    public decimal TaxableBase { get; init; }
    public decimal RateApplied { get; init; }
    public decimal TcsAmount { get; init; }
}

public sealed record TcsReportRowDto(string LedgerName, string CategoryCode, string Description, decimal TaxableBase, decimal TcsAmount);
