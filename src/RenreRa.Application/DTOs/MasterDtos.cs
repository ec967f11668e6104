/*
 * Request and response records for the master-data screens: company and its settings, financial
 * years, account groups, ledgers, vouchers, branches, parties, payment terms, GST rates, units,
 * item categories, brands, godowns, items, payment modes and cost centres. Each Create/Update
 * request is a mutable-at-init class shape so a caller can set only the members it needs. Members
 * it leaves unset keep the language defaults: empty strings where initialised, null for nullable
 * members, zero for numbers and false for flags. The DTOs are positional records that flatten
 * related names (group name, unit short name) next to ids, so a reader does not need a second
 * lookup.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Masters;

/// <summary>
/// Carries only the company's identity, tax ids, state and its default customer ledger; the full
/// address, contact and ledger wiring travel in CompanySettingsDto.
/// </summary>
public sealed record CompanyDto(long Id, string Name, string? LegalName, string? Gstin, string? Pan, string? State, string? StateCode, bool IsActive, long? DefaultCustomerLedgerId);

/// <summary>
/// Name is the only member with a non-null default, so an omitted Name arrives as an empty string
/// rather than null.
/// </summary>
public sealed record CreateCompanyRequest
{
    public string Name { get; init; } = string.Empty;
    public string? LegalName { get; init; }
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? State { get; init; }
    public string? StateCode { get; init; }
    public string? City { get; init; }
    public string? Address { get; init; }
    public string? Pincode { get; init; }
}

/// <summary>
/// One positional record holds the company profile, every posting-ledger id, the default godown and
/// three policy enums. Each ledger id is nullable, so any of them can be unset on a company.
/// Because it is positional, adding or reordering a parameter changes every constructor call that
/// builds it.
/// </summary>
public sealed record CompanySettingsDto(long Id, string Name, string? LegalName, string? Gstin, string? Pan, string? Phone, string? Email, string? Address, string? City, string? State, string? StateCode, string? Pincode, string? LogoPath, string? InvoiceTerms, string? InvoiceFooterNote,
    long? DefaultCustomerLedgerId, long? SalesLedgerId, long? PurchaseLedgerId, long? OutputCgstLedgerId, long? OutputSgstLedgerId, long? OutputIgstLedgerId, long? InputCgstLedgerId, long? InputSgstLedgerId, long? InputIgstLedgerId, long? RoundOffLedgerId, long? DefaultGodownId,
    long? InventoryLedgerId, long? CogsLedgerId, long? PdcReceivableLedgerId, long? PdcPayableLedgerId, long? TdsPayableLedgerId, long? TcsPayableLedgerId, long? BankChargesLedgerId, long? RetainedEarningsLedgerId, long? AssetDisposalLedgerId, long? MigrationOpeningBalanceLedgerId,
    NegativeStockPolicy NegativeStockPolicy, StockValuationMethod StockValuationMethod, CreditLimitPolicy CreditLimitPolicy);

/// <summary>
/// Mirrors CompanySettingsDto minus Id and LogoPath, so the logo cannot be changed through this
/// request.
/// </summary>
public sealed record UpdateCompanySettingsRequest
{
    public string Name { get; init; } = string.Empty;
    public string? LegalName { get; init; }
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? StateCode { get; init; }
    public string? Pincode { get; init; }
    public string? InvoiceTerms { get; init; }
    public string? InvoiceFooterNote { get; init; }
    public long? RetainedEarningsLedgerId { get; init; }
    public long? AssetDisposalLedgerId { get; init; }
    public long? MigrationOpeningBalanceLedgerId { get; init; }
    public long? DefaultCustomerLedgerId { get; init; }
    public long? SalesLedgerId { get; init; }
    public long? PurchaseLedgerId { get; init; }
    public long? OutputCgstLedgerId { get; init; }
    public long? OutputSgstLedgerId { get; init; }
    public long? OutputIgstLedgerId { get; init; }
    public long? InputCgstLedgerId { get; init; }
    public long? InputSgstLedgerId { get; init; }
    public long? InputIgstLedgerId { get; init; }
    public long? RoundOffLedgerId { get; init; }
    public long? DefaultGodownId { get; init; }
    public long? InventoryLedgerId { get; init; }
    public long? CogsLedgerId { get; init; }
    public long? PdcReceivableLedgerId { get; init; }
    public long? PdcPayableLedgerId { get; init; }
    public long? TdsPayableLedgerId { get; init; }
    public long? TcsPayableLedgerId { get; init; }
    public long? BankChargesLedgerId { get; init; }
    /// <summary>
    /// If the caller omits a policy, it takes its enum's zero value rather than staying unchanged,
    /// because these members are not nullable.
    /// </summary>
    public NegativeStockPolicy NegativeStockPolicy { get; init; }
    public StockValuationMethod StockValuationMethod { get; init; }
    public CreditLimitPolicy CreditLimitPolicy { get; init; }
}

/// <summary>
/// IsClosed is reported per year; StartDate and EndDate are plain DateOnly values with no ordering
/// enforced by the record itself.
/// </summary>
public sealed record FinancialYearDto(long Id, string Code, DateOnly StartDate, DateOnly EndDate, bool IsClosed);

/// <summary>
/// Both dates are non-nullable, so an omitted date arrives as DateOnly's default (0001-01-01)
/// rather than null.
/// </summary>
public sealed record CreateFinancialYearRequest
{
    public string Code { get; init; } = string.Empty;
    public DateOnly StartDate { get; init; }
    public DateOnly EndDate { get; init; }
}

/// <summary>
/// Positional fields describe one group; Children lets the same type form a tree. Record equality
/// compares Children by list reference, so two groups with identical fields but separate child
/// lists are not equal.
/// </summary>
public sealed record AccountGroupDto(long Id, long? ParentGroupId, string Name, AccountNature? Nature, bool AffectsPl, bool IsSystem, bool IsActive)
{
    /// <summary>
    /// Starts as an empty list, never null, so code can add or enumerate children without a null
    /// check.
    /// </summary>
    public List<AccountGroupDto> Children { get; init; } = new();
}

public sealed record CreateAccountGroupRequest
{
    public string Name { get; init; } = string.Empty;
    public long? ParentGroupId { get; init; }
    /// <summary>
    /// Nature is nullable here as in AccountGroupDto, so a group can be created without a nature of
    /// its own.
    /// </summary>
    public AccountNature? Nature { get; init; }
    public bool AffectsPl { get; init; }
}

/// <summary>
/// AccountGroupName is carried beside AccountGroupId so lists can show the group without loading
/// it; only the bank account number and default-bank flag of the bank details come back.
/// </summary>
public sealed record LedgerDto(long Id, long AccountGroupId, string AccountGroupName, string Code, string Name, LedgerType LedgerType, string? Gstin, string? State, decimal? CreditLimit, bool IsSystem, bool IsActive, string? BankAccountNo, bool IsDefaultBank);

/// <summary>
/// AccountGroupId is required in shape but defaults to 0 when omitted. The same request carries
/// party-style address and credit fields and bank fields, so one record serves every LedgerType.
/// </summary>
public sealed record CreateLedgerRequest
{
    public long AccountGroupId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public LedgerType LedgerType { get; init; }
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? State { get; init; }
    public string? StateCode { get; init; }
    public string? City { get; init; }
    public string? Address { get; init; }
    public string? Pincode { get; init; }
    public decimal? CreditLimit { get; init; }
    public short? CreditDays { get; init; }
    /// <summary>
    /// Bank fields are all optional; IsDefaultBank is a plain bool, so an omitted value means
    /// false.
    /// </summary>
    public string? BankName { get; init; }
    public string? BankAccountNo { get; init; }
    public string? BankIfsc { get; init; }
    public string? BankBranch { get; init; }
    public BankAccountType? BankAccountType { get; init; }
    public bool IsDefaultBank { get; init; }
}

public sealed record VoucherTypeDto(long Id, string Code, string Name, string Prefix);

/// <summary>
/// Summary row per voucher with its type code and name copied in, and the debit and credit totals
/// as separate decimals.
/// </summary>
public sealed record VoucherListItemDto(long Id, string? VoucherNumber, DateOnly VoucherDate, string VoucherTypeCode, string VoucherTypeName, VoucherStatus Status, decimal TotalDebit, decimal TotalCredit, string? Narration);

/// <summary>
/// LineNo is a short, and EntryType says whether Amount is a debit or a credit; Amount itself
/// carries no sign for that.
/// </summary>
public sealed record VoucherEntryLineDto(short LineNo, long LedgerId, string LedgerCode, string LedgerName, BalanceType EntryType, decimal Amount, string? Narration);

/// <summary>
/// Pairs a voucher summary with its lines; the list order is whatever order the producer adds them
/// in.
/// </summary>
public sealed record VoucherWithEntriesDto(VoucherListItemDto Voucher, List<VoucherEntryLineDto> Entries);

public sealed record BranchDto(long Id, string Name, string Code, bool IsDefault, bool IsActive);

public sealed record CreateBranchRequest
{
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public bool IsDefault { get; init; }
}

/// <summary>
/// LedgerId ties the party to its ledger, while Id is the party's own key; PaymentTermName is
/// returned in place of the term id.
/// </summary>
public sealed record PartyDto
{
    public long Id { get; init; }
    public long LedgerId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? State { get; init; }
    public string? StateCode { get; init; }
    public string? City { get; init; }
    public string? Address { get; init; }
    public string? Pincode { get; init; }
    public decimal? CreditLimit { get; init; }
    public short? CreditDays { get; init; }
    public string? PaymentTermName { get; init; }
    public GstRegistrationType GstRegistrationType { get; init; }
    public string? PriceLevel { get; init; }
    public bool IsWalkin { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// AccountGroupId and GstRegistrationType are nullable here, although PartyDto always reports a
/// registration type.
/// </summary>
public sealed record CreatePartyRequest
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public long? AccountGroupId { get; init; }
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? State { get; init; }
    public string? StateCode { get; init; }
    public string? City { get; init; }
    public string? Address { get; init; }
    public string? Pincode { get; init; }
    public decimal? CreditLimit { get; init; }
    public short? CreditDays { get; init; }
    public GstRegistrationType? GstRegistrationType { get; init; }
    public long? PaymentTermId { get; init; }
    public string? PriceLevel { get; init; }
}

/// <summary>
/// Returns both keys because creating a party yields a ledger and a party record.
/// </summary>
public sealed record CreatePartyResult(long LedgerId, long PartyId);

/// <summary>
/// Days is a short, giving a range up to 32767.
/// </summary>
public sealed record PaymentTermDto(long Id, string Name, short Days, bool IsActive);

public sealed record CreatePaymentTermRequest
{
    public string Name { get; init; } = string.Empty;
    public short Days { get; init; }
}

/// <summary>
/// Reports CGST, SGST and IGST rates plus cess separately; EffectiveFrom is nullable, so a rate can
/// carry no start date.
/// </summary>
public sealed record GstRateDto(long Id, string Name, decimal CgstRate, decimal SgstRate, decimal IgstRate, decimal CessRate, TaxCategory TaxCategory, DateOnly? EffectiveFrom, bool IsActive);

/// <summary>
/// The request carries a single Rate and no per-component rates, so the CGST, SGST and IGST figures
/// in GstRateDto are not supplied directly by the caller.
/// </summary>
public sealed record CreateGstRateRequest
{
    public string Name { get; init; } = string.Empty;
    public decimal Rate { get; init; }
    public decimal CessRate { get; init; }
    public TaxCategory TaxCategory { get; init; }
    public DateOnly? EffectiveFrom { get; init; }
}

/// <summary>
/// DecimalPlaces is a byte, so it cannot be negative and tops out at 255.
/// </summary>
public sealed record UnitDto(long Id, string Name, string ShortName, byte DecimalPlaces, bool IsActive);

public sealed record CreateUnitRequest
{
    public string Name { get; init; } = string.Empty;
    public string ShortName { get; init; } = string.Empty;
    /// <summary>
    /// Omitted, DecimalPlaces is 0.
    /// </summary>
    public byte DecimalPlaces { get; init; }
}

/// <summary>
/// ParentCategoryId is nullable, allowing categories with no parent.
/// </summary>
public sealed record ItemCategoryDto(long Id, long? ParentCategoryId, string Name, bool IsActive);

public sealed record CreateItemCategoryRequest
{
    public string Name { get; init; } = string.Empty;
    public long? ParentCategoryId { get; init; }
}

public sealed record BrandDto(long Id, string Name, string? Code, string? Description, bool IsActive);

public sealed record CreateBrandRequest
{
    public string Name { get; init; } = string.Empty;
    public string? Code { get; init; }
    public string? Description { get; init; }
}

/// <summary>
/// BranchId is nullable, so a godown need not belong to a branch.
/// </summary>
public sealed record GodownDto(long Id, long? BranchId, string Name, string Code, bool IsDefault, bool IsActive);

public sealed record CreateGodownRequest
{
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public long? BranchId { get; init; }
    public bool IsDefault { get; init; }
}

/// <summary>
/// Related masters are returned as names (category, brand, unit, alternate unit, GST rate) rather
/// than ids; opening quantity and rate are non-nullable decimals.
/// </summary>
public sealed record ItemDto
{
    public long Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? CategoryName { get; init; }
    public string? BrandName { get; init; }
    public string UnitShortName { get; init; } = string.Empty;
    public string? AltUnitShortName { get; init; }
    public string? GstRateName { get; init; }
    public string? HsnSac { get; init; }
    public decimal? PurchaseRate { get; init; }
    public decimal? SalesRate { get; init; }
    public decimal? Mrp { get; init; }
    public decimal OpeningQty { get; init; }
    public decimal OpeningRate { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// UnitId and ConversionFactor are non-nullable, so if omitted they are 0. The batch, serial and
/// expiry flags default to false.
/// </summary>
public sealed record CreateItemRequest
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public long? CategoryId { get; init; }
    public long? BrandId { get; init; }
    public long UnitId { get; init; }
    public long? AltUnitId { get; init; }
    /// <summary>
    /// With an AltUnitId set, a caller that omits ConversionFactor still sends 0.
    /// </summary>
    public decimal ConversionFactor { get; init; }
    public string? HsnSac { get; init; }
    public long? GstRateId { get; init; }
    public decimal? PurchaseRate { get; init; }
    public decimal? SalesRate { get; init; }
    public decimal? Mrp { get; init; }
    public decimal OpeningQty { get; init; }
    public decimal OpeningRate { get; init; }
    public decimal? MinStock { get; init; }
    public decimal? MaxStock { get; init; }
    public decimal? ReorderLevel { get; init; }
    public string? Barcode { get; init; }
    public bool BatchApplicable { get; init; }
    public bool SerialApplicable { get; init; }
    public bool ExpiryApplicable { get; init; }
}

/// <summary>
/// No create request appears alongside it; the record only reads payment modes back.
/// </summary>
public sealed record PaymentModeDto(long Id, string Name, bool RequiresChequeDetails, bool IsActive);

/// <summary>
/// ParentName is flattened in next to ParentCostCentreId for display.
/// </summary>
public sealed record CostCentreDto(long Id, string Name, long? ParentCostCentreId, string? ParentName, bool IsActive);

public sealed record CreateCostCentreRequest
{
    public string Name { get; init; } = string.Empty;
    public long? ParentCostCentreId { get; init; }
}
