using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Masters;

namespace RenreRa.Application.Interfaces;

/// <summary>
/// Contract for company master data: branches, customers and suppliers, payment terms, GST rates,
/// units, item categories, brands, godowns, items, payment modes and cost centres. Every member is
/// scoped by companyId, and each kind has a list method and a create method. Create methods return
/// the new id as a long, except for parties, which return a CreatePartyResult.
/// </summary>
public interface IMasterDataService
{
    Task<IReadOnlyList<BranchDto>> ListBranchesAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Branch creation, like most create methods here, takes no user id.
    /// </summary>
    Task<long> CreateBranchAsync(long companyId, CreateBranchRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyDto>> ListCustomersAsync(long companyId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyDto>> ListSuppliersAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Customers and suppliers share the CreatePartyRequest shape and the CreatePartyResult type,
    /// so the same request record serves both.
    /// </summary>
    Task<CreatePartyResult> CreateCustomerAsync(long companyId, CreatePartyRequest request, long? userId, CancellationToken cancellationToken = default);
    Task<CreatePartyResult> CreateSupplierAsync(long companyId, CreatePartyRequest request, long? userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Customers, suppliers and items are switched on or off through an isActive flag instead of
    /// being deleted, and these setters need the company id as well as the record id.
    /// </summary>
    Task SetCustomerActiveAsync(long companyId, long customerId, bool isActive, CancellationToken cancellationToken = default);
    Task SetSupplierActiveAsync(long companyId, long supplierId, bool isActive, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the company id and a ledger id and returns no value.
    /// </summary>
    Task SetDefaultCustomerLedgerAsync(long companyId, long ledgerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentTermDto>> ListPaymentTermsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreatePaymentTermAsync(long companyId, CreatePaymentTermRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GstRateDto>> ListGstRatesAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateGstRateAsync(long companyId, CreateGstRateRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UnitDto>> ListUnitsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateUnitAsync(long companyId, CreateUnitRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ItemCategoryDto>> ListItemCategoriesAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateItemCategoryAsync(long companyId, CreateItemCategoryRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BrandDto>> ListBrandsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateBrandAsync(long companyId, CreateBrandRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GodownDto>> ListGodownsAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateGodownAsync(long companyId, CreateGodownRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ItemDto>> ListItemsAsync(long companyId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Item creation takes a user id, as party creation does, while the other master creations do
    /// not.
    /// </summary>
    Task<long> CreateItemAsync(long companyId, CreateItemRequest request, long? userId, CancellationToken cancellationToken = default);
    Task SetItemActiveAsync(long companyId, long itemId, bool isActive, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentModeDto>> ListPaymentModesAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreatePaymentModeAsync(long companyId, CreatePaymentModeRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CostCentreDto>> ListCostCentresAsync(long companyId, CancellationToken cancellationToken = default);
    Task<long> CreateCostCentreAsync(long companyId, CreateCostCentreRequest request, CancellationToken cancellationToken = default);
}
