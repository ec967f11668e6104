/*
 * Reads and creates a company's master records: branches, customers, suppliers, payment terms, GST
 * rates, units, item categories, brands, godowns, items, payment modes and cost centres. Each list
 * query filters by companyId and projects rows into DTOs, joining related tables where a DTO shows
 * a name instead of an id. Each create method maps a DbUpdateException from the save to a
 * DUPLICATE AccountingException. Customers and suppliers are written as a Ledger row plus an
 * extension row inside one transaction, unless the caller already has one open. Creating an item
 * with an opening quantity can also add an opening stock cost layer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>Branches, Customers/Suppliers (each a Ledger + an extension row), payment terms, payment modes and the other masters.</summary>
public sealed class MasterDataService : IMasterDataService
{
    /// <summary>
    /// The one context behind every method. Party creation checks its CurrentTransaction to decide
    /// whether it owns the transaction.
    /// </summary>
    private readonly FinanceDbContext _db;
    /// <summary>
    /// Receives create, enable and disable events after the related save has succeeded.
    /// </summary>
    private readonly IAuditService _audit;

    public MasterDataService(FinanceDbContext dbContext, IAuditService audit)
    {
        _db = dbContext;
        _audit = audit;
    }

    // ---------------------------- Branches ----------------------------------

    public async Task<IReadOnlyList<BranchDto>> ListBranchesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Branches are sorted by name. A company with no branches gets an empty list, not an
        // error.
        return await _db.Branches.Where(b => b.CompanyId == companyId).OrderBy(b => b.Name).Select(b => new BranchDto(b.Id, b.Name, b.Code, b.IsDefault, b.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateBranchAsync(long companyId, CreateBranchRequest request, CancellationToken cancellationToken = default)
    {
        // IsActive is not set here, so a new branch keeps whatever the Branch entity defaults to.
        var entity = new Branch { CompanyId = companyId, Name = request.Name, Code = request.Code, IsDefault = request.IsDefault };
        _db.Branches.Add(entity);
        // Any DbUpdateException from this save is reported as a DUPLICATE code error. entity.Id is
        // read only after the save, once EF Core has filled in the generated key.
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A branch with this code already exists."); }
        return entity.Id;
    }

    // ---------------------------- Customers & Suppliers ---------------------

    /// <summary>Customers joined with their Ledger row — the party master's Code/Name/GSTIN/credit fields come from the Ledger.</summary>
    public async Task<IReadOnlyList<PartyDto>> ListCustomersAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // An inner join to Ledgers drops any customer whose LedgerId matches no ledger. The
        // GroupJoin plus DefaultIfEmpty is a left join to PaymentTerms, so a customer with no term
        // still appears, with a null PaymentTermName. The pt.Id is cast to long? so the key type
        // matches the nullable PaymentTermId. Sorting happens after projection, so it uses the
        // ledger's name.
        return await _db.Customers.Where(c => c.CompanyId == companyId)
            .Join(_db.Ledgers, c => c.LedgerId, l => l.Id, (c, l) => new { c, l })
            .GroupJoin(_db.PaymentTerms, x => x.c.PaymentTermId, pt => (long?)pt.Id, (x, pts) => new { x.c, x.l, pts })
            .SelectMany(x => x.pts.DefaultIfEmpty(), (x, pt) => new PartyDto
            {
                Id = x.c.Id, LedgerId = x.l.Id, Code = x.l.Code, Name = x.l.Name, Gstin = x.l.Gstin, Pan = x.l.Pan, State = x.l.State, StateCode = x.l.StateCode, City = x.l.City, Address = x.l.Address, Pincode = x.l.Pincode,
                CreditLimit = x.l.CreditLimit, CreditDays = x.l.CreditDays, PaymentTermName = pt != null ? pt.Name : null, GstRegistrationType = x.c.GstRegistrationType, PriceLevel = x.c.PriceLevel, IsWalkin = x.c.IsWalkin, IsActive = x.c.IsActive,
            })
            .OrderBy(d => d.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same join shape as the customer list. Suppliers have no price level or walk-in flag, so
    /// those DTO fields are fixed at null and false.
    /// </summary>
    public async Task<IReadOnlyList<PartyDto>> ListSuppliersAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _db.Suppliers.Where(s => s.CompanyId == companyId)
            .Join(_db.Ledgers, s => s.LedgerId, l => l.Id, (s, l) => new { s, l })
            .GroupJoin(_db.PaymentTerms, x => x.s.PaymentTermId, pt => (long?)pt.Id, (x, pts) => new { x.s, x.l, pts })
            .SelectMany(x => x.pts.DefaultIfEmpty(), (x, pt) => new PartyDto
            {
                Id = x.s.Id, LedgerId = x.l.Id, Code = x.l.Code, Name = x.l.Name, Gstin = x.l.Gstin, Pan = x.l.Pan, State = x.l.State, StateCode = x.l.StateCode, City = x.l.City, Address = x.l.Address, Pincode = x.l.Pincode,
                CreditLimit = x.l.CreditLimit, CreditDays = x.l.CreditDays, PaymentTermName = pt != null ? pt.Name : null, GstRegistrationType = x.s.GstRegistrationType, PriceLevel = null, IsWalkin = false, IsActive = x.s.IsActive,
            })
            .OrderBy(d => d.Name).ToListAsync(cancellationToken);
    }

    public async Task<CreatePartyResult> CreateCustomerAsync(long companyId, CreatePartyRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // When a transaction is already open on the context, the method joins it and leaves commit
        // and rollback to the caller. Only the outermost caller ends the transaction.
        var ownsTxn = _db.Database.CurrentTransaction is null;
        // txn is null when the transaction is not owned. A using declaration on a null reference
        // simply disposes nothing, and every later use is guarded by ownsTxn.
        using var txn = ownsTxn ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // Explicit group and term ids are checked before anything is written, so an id from
            // another company fails before a ledger row exists.
            await AssertPartyReferencesOwnedAsync(companyId, request, cancellationToken);
            // With no AccountGroupId, the company's group literally named "Sundry Debtors" is
            // used. A null lookup result falls through the ?? chain to the MISSING_GROUP throw.
            var groupId = request.AccountGroupId ?? await FindAccountGroupIdByNameAsync(companyId, "Sundry Debtors", cancellationToken)
                ?? throw new AccountingException("MISSING_GROUP", "No \"Sundry Debtors\" account group found — pick an account group explicitly.");
            // The ledger row carries every party field the list queries show: code, name, tax ids,
            // address and credit terms. The Customer row holds only the customer-specific extras.
            var ledger = new Ledger
            {
                CompanyId = companyId, AccountGroupId = groupId, Code = request.Code, Name = request.Name, LedgerType = LedgerType.Customer,
                Gstin = request.Gstin, Pan = request.Pan, State = request.State, StateCode = request.StateCode, City = request.City, Address = request.Address, Pincode = request.Pincode,
                CreditLimit = request.CreditLimit, CreditDays = request.CreditDays, CreatedBy = userId,
            };
            _db.Ledgers.Add(ledger);
            // The ledger is saved on its own first so that ledger.Id is generated before the
            // Customer row points at it. Only this save's DbUpdateException is reworded as
            // DUPLICATE.
            try { await _db.SaveChangesAsync(cancellationToken); }
            catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A customer with this code or name already exists."); }

            // A missing GstRegistrationType becomes the enum's default value through
            // GetValueOrDefault.
            var customer = new Customer
            {
                CompanyId = companyId, LedgerId = ledger.Id, GstRegistrationType = request.GstRegistrationType.GetValueOrDefault(), PriceLevel = request.PriceLevel, PaymentTermId = request.PaymentTermId, CreatedBy = userId,
            };
            _db.Customers.Add(customer);
            // A failure in this second save propagates unchanged. The catch below rolls back the
            // already-saved ledger when this method owns the transaction.
            await _db.SaveChangesAsync(cancellationToken);
            // The audit call comes before the commit, so an exception thrown by it also reaches
            // the rollback path.
            await _audit.LogAsync(userId, "create", "customer", customer.Id, companyId: companyId, cancellationToken: cancellationToken);
            if (ownsTxn) await txn!.CommitAsync(cancellationToken);
            return new CreatePartyResult(ledger.Id, customer.Id);
        }
        catch
        {
            // Every exception, including the DUPLICATE and NOT_FOUND AccountingExceptions raised
            // above, rolls back an owned transaction and is then rethrown unchanged.
            if (ownsTxn) await txn!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<CreatePartyResult> CreateSupplierAsync(long companyId, CreatePartyRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // Mirrors CreateCustomerAsync step for step. The differences are the fallback group name,
        // LedgerType.Supplier, no PriceLevel, and the "supplier" audit entity.
        var ownsTxn = _db.Database.CurrentTransaction is null;
        using var txn = ownsTxn ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            await AssertPartyReferencesOwnedAsync(companyId, request, cancellationToken);
            // The fallback group for suppliers is the one named "Sundry Creditors".
            var groupId = request.AccountGroupId ?? await FindAccountGroupIdByNameAsync(companyId, "Sundry Creditors", cancellationToken)
                ?? throw new AccountingException("MISSING_GROUP", "No \"Sundry Creditors\" account group found — pick an account group explicitly.");
            var ledger = new Ledger
            {
                CompanyId = companyId, AccountGroupId = groupId, Code = request.Code, Name = request.Name, LedgerType = LedgerType.Supplier,
                Gstin = request.Gstin, Pan = request.Pan, State = request.State, StateCode = request.StateCode, City = request.City, Address = request.Address, Pincode = request.Pincode,
                CreditLimit = request.CreditLimit, CreditDays = request.CreditDays, CreatedBy = userId,
            };
            _db.Ledgers.Add(ledger);
            try { await _db.SaveChangesAsync(cancellationToken); }
            catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A supplier with this code or name already exists."); }

            var supplier = new Supplier
            {
                CompanyId = companyId, LedgerId = ledger.Id, GstRegistrationType = request.GstRegistrationType.GetValueOrDefault(), PaymentTermId = request.PaymentTermId, CreatedBy = userId,
            };
            _db.Suppliers.Add(supplier);
            await _db.SaveChangesAsync(cancellationToken);
            await _audit.LogAsync(userId, "create", "supplier", supplier.Id, companyId: companyId, cancellationToken: cancellationToken);
            if (ownsTxn) await txn!.CommitAsync(cancellationToken);
            return new CreatePartyResult(ledger.Id, supplier.Id);
        }
        catch
        {
            if (ownsTxn) await txn!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// The lookup is limited to the company, so another company's customer id gives NOT_FOUND.
    /// Nothing is deleted: the customer row and its ledger are both switched to the same IsActive
    /// value.
    /// </summary>
    public async Task SetCustomerActiveAsync(long companyId, long customerId, bool isActive, CancellationToken cancellationToken = default)
    {
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId && c.CompanyId == companyId, cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Customer not found.");
        customer.IsActive = isActive;
        // FirstAsync throws InvalidOperationException, not an AccountingException, if the linked
        // ledger row is missing.
        var ledger = await _db.Ledgers.FirstAsync(l => l.Id == customer.LedgerId, cancellationToken);
        ledger.IsActive = isActive; // never delete a master — deactivate
        // One save writes both flag changes together.
        await _db.SaveChangesAsync(cancellationToken);
        // No user id is passed in here, so the audit entry is logged with a null user.
        await _audit.LogAsync(null, isActive ? "enable" : "disable", "customer", customerId, companyId: companyId, cancellationToken: cancellationToken);
    }

    public async Task SetSupplierActiveAsync(long companyId, long supplierId, bool isActive, CancellationToken cancellationToken = default)
    {
        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId && s.CompanyId == companyId, cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Supplier not found.");
        supplier.IsActive = isActive;
        var ledger = await _db.Ledgers.FirstAsync(l => l.Id == supplier.LedgerId, cancellationToken);
        ledger.IsActive = isActive;
        await _db.SaveChangesAsync(cancellationToken);
        await _audit.LogAsync(null, isActive ? "enable" : "disable", "supplier", supplierId, companyId: companyId, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Both checks run before the write. The company must exist, and the ledger must belong to that
    /// company and be of type Customer. A supplier ledger, or any ledger from another company,
    /// gives NOT_FOUND.
    /// </summary>
    public async Task SetDefaultCustomerLedgerAsync(long companyId, long ledgerId, CancellationToken cancellationToken = default)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Company not found.");
        // Stores the id only when it names a customer ledger of this company.
        if (!await _db.Ledgers.AnyAsync(l => l.Id == ledgerId && l.CompanyId == companyId && l.LedgerType == LedgerType.Customer, cancellationToken))
            throw new AccountingException("NOT_FOUND", "Customer ledger not found.");
        // Only the ledger id is stored on the company. The customer row itself is not touched.
        company.DefaultCustomerLedgerId = ledgerId;
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// An explicit account group or payment term on a party request must be the company's own.
    /// </summary>
    private async Task AssertPartyReferencesOwnedAsync(long companyId, CreatePartyRequest request, CancellationToken cancellationToken)
    {
        // Each check runs only when the request carries that id. A null id skips its check,
        // because the callers either fall back to a company-scoped lookup or store null.
        if (request.AccountGroupId.HasValue && !await _db.AccountGroups.AnyAsync(g => g.Id == request.AccountGroupId.Value && g.CompanyId == companyId, cancellationToken))
            throw new AccountingException("NOT_FOUND", "Account group not found.");
        if (request.PaymentTermId.HasValue && !await _db.PaymentTerms.AnyAsync(p => p.Id == request.PaymentTermId.Value && p.CompanyId == companyId, cancellationToken))
            throw new AccountingException("NOT_FOUND", "Payment term not found.");
    }

    /// <summary>
    /// Projecting to long? makes a missing group come back as null instead of 0. That is what lets
    /// the callers' ?? chain reach the MISSING_GROUP throw.
    /// </summary>
    private Task<long?> FindAccountGroupIdByNameAsync(long companyId, string name, CancellationToken cancellationToken)
        => _db.AccountGroups.Where(g => g.CompanyId == companyId && g.Name == name).Select(g => (long?)g.Id).FirstOrDefaultAsync(cancellationToken);

    // ---------------------------- Payment terms -----------------------------

    public async Task<IReadOnlyList<PaymentTermDto>> ListPaymentTermsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Sorted by Days, so for example terms of 0, 15 and 30 days list in that order.
        return await _db.PaymentTerms.Where(p => p.CompanyId == companyId).OrderBy(p => p.Days)
            .Select(p => new PaymentTermDto(p.Id, p.Name, p.Days, p.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreatePaymentTermAsync(long companyId, CreatePaymentTermRequest request, CancellationToken cancellationToken = default)
    {
        var entity = new PaymentTerm { CompanyId = companyId, Name = request.Name, Days = request.Days };
        _db.PaymentTerms.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A payment term with this name already exists."); }
        return entity.Id;
    }

    // ---------------------------- GST rates ---------------------------------

    public async Task<IReadOnlyList<GstRateDto>> ListGstRatesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Sorting by the sum of all three rates keeps slabs in rate order, because a taxable
        // slab's sum is twice its rate. For example, 5% sums to 10 and 18% to 36. Non-taxable
        // rates sum to 0, so they sort first, with ties broken by name.
        return await _db.GstRates.Where(r => r.CompanyId == companyId).OrderBy(r => r.CgstRate + r.SgstRate + r.IgstRate).ThenBy(r => r.Name)
            .Select(r => new GstRateDto(r.Id, r.Name, r.CgstRate, r.SgstRate, r.IgstRate, r.CessRate, r.TaxCategory, r.EffectiveFrom, r.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateGstRateAsync(long companyId, CreateGstRateRequest request, CancellationToken cancellationToken = default)
    {
        // a taxable slab's rate is split across CGST/SGST and carried in full as IGST; other categories carry zero
        var half = Math.Round(request.Rate / 2m, 2, MidpointRounding.AwayFromZero);
        // Only the Taxable category gets non-zero CGST, SGST and IGST. Every other TaxCategory
        // stores zeros whatever Rate was sent.
        var isTaxable = request.TaxCategory == TaxCategory.Taxable;
        // Worked example: a taxable Rate of 18 gives CGST 9, SGST 9 and IGST 18. A Rate of 0.25
        // halves to 0.125, which rounds away from zero to 0.13 each. CessRate is stored as sent
        // for every category.
        var entity = new GstRate
        {
            CompanyId = companyId, Name = request.Name,
            CgstRate = isTaxable ? half : 0m, SgstRate = isTaxable ? half : 0m, IgstRate = isTaxable ? request.Rate : 0m,
            CessRate = request.CessRate, TaxCategory = request.TaxCategory, EffectiveFrom = request.EffectiveFrom,
        };
        _db.GstRates.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A GST rate with this name already exists."); }
        return entity.Id;
    }

    // ---------------------------- Units / categories / brands / godowns / items -

    public async Task<IReadOnlyList<UnitDto>> ListUnitsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Units are sorted by full name; the DTO also carries ShortName and DecimalPlaces.
        return await _db.Units.Where(u => u.CompanyId == companyId).OrderBy(u => u.Name)
            .Select(u => new UnitDto(u.Id, u.Name, u.ShortName, u.DecimalPlaces, u.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateUnitAsync(long companyId, CreateUnitRequest request, CancellationToken cancellationToken = default)
    {
        var entity = new Unit { CompanyId = companyId, Name = request.Name, ShortName = request.ShortName, DecimalPlaces = request.DecimalPlaces };
        _db.Units.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A unit with this short name already exists."); }
        return entity.Id;
    }

    public async Task<IReadOnlyList<ItemCategoryDto>> ListItemCategoriesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Returned as a flat list sorted by name. The tree shape is only available through each
        // row's ParentCategoryId.
        return await _db.ItemCategories.Where(c => c.CompanyId == companyId).OrderBy(c => c.Name)
            .Select(c => new ItemCategoryDto(c.Id, c.ParentCategoryId, c.Name, c.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateItemCategoryAsync(long companyId, CreateItemCategoryRequest request, CancellationToken cancellationToken = default)
    {
        // ParentCategoryId is stored as sent, and a null parent makes a top-level category.
        var entity = new ItemCategory { CompanyId = companyId, Name = request.Name, ParentCategoryId = request.ParentCategoryId };
        _db.ItemCategories.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A category with this name already exists under the same parent."); }
        return entity.Id;
    }

    public async Task<IReadOnlyList<BrandDto>> ListBrandsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Brands are sorted by name, with code and description passed through.
        return await _db.Brands.Where(b => b.CompanyId == companyId).OrderBy(b => b.Name)
            .Select(b => new BrandDto(b.Id, b.Name, b.Code, b.Description, b.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateBrandAsync(long companyId, CreateBrandRequest request, CancellationToken cancellationToken = default)
    {
        var entity = new Brand { CompanyId = companyId, Name = request.Name, Code = request.Code, Description = request.Description };
        _db.Brands.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A brand with this name already exists."); }
        return entity.Id;
    }

    public async Task<IReadOnlyList<GodownDto>> ListGodownsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Each godown carries its BranchId. The list covers the whole company, not just one
        // branch.
        return await _db.Godowns.Where(g => g.CompanyId == companyId).OrderBy(g => g.Name)
            .Select(g => new GodownDto(g.Id, g.BranchId, g.Name, g.Code, g.IsDefault, g.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreateGodownAsync(long companyId, CreateGodownRequest request, CancellationToken cancellationToken = default)
    {
        // IsDefault is stored as sent.
        var entity = new Godown { CompanyId = companyId, BranchId = request.BranchId, Name = request.Name, Code = request.Code, IsDefault = request.IsDefault };
        _db.Godowns.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A godown with this code already exists."); }
        return entity.Id;
    }

    public async Task<IReadOnlyList<ItemDto>> ListItemsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Only the primary unit is an inner join, so an item whose UnitId matches no unit is
        // dropped. The alternate unit, category, brand and GST rate are each a left join built
        // from GroupJoin plus DefaultIfEmpty, with keys cast to long?. When one of these is
        // absent, its name field in the DTO is null.
        return await _db.Items.Where(i => i.CompanyId == companyId)
            .Join(_db.Units, i => i.UnitId, u => u.Id, (i, u) => new { i, u })
            .GroupJoin(_db.Units, x => x.i.AltUnitId, au => (long?)au.Id, (x, aus) => new { x.i, x.u, aus })
            .SelectMany(x => x.aus.DefaultIfEmpty(), (x, au) => new { x.i, x.u, au })
            .GroupJoin(_db.ItemCategories, x => x.i.CategoryId, c => (long?)c.Id, (x, cats) => new { x.i, x.u, x.au, cats })
            .SelectMany(x => x.cats.DefaultIfEmpty(), (x, cat) => new { x.i, x.u, x.au, cat })
            .GroupJoin(_db.Brands, x => x.i.BrandId, b => (long?)b.Id, (x, brands) => new { x.i, x.u, x.au, x.cat, brands })
            .SelectMany(x => x.brands.DefaultIfEmpty(), (x, brand) => new { x.i, x.u, x.au, x.cat, brand })
            .GroupJoin(_db.GstRates, x => x.i.GstRateId, g => (long?)g.Id, (x, rates) => new { x.i, x.u, x.au, x.cat, x.brand, rates })
            .SelectMany(x => x.rates.DefaultIfEmpty(), (x, rate) => new ItemDto
            {
                Id = x.i.Id, Code = x.i.Code, Name = x.i.Name, CategoryName = x.cat != null ? x.cat.Name : null, BrandName = x.brand != null ? x.brand.Name : null,
                UnitShortName = x.u.ShortName, AltUnitShortName = x.au != null ? x.au.ShortName : null, GstRateName = rate != null ? rate.Name : null,
                HsnSac = x.i.HsnSac, PurchaseRate = x.i.PurchaseRate, SalesRate = x.i.SalesRate, Mrp = x.i.Mrp, OpeningQty = x.i.OpeningQty, OpeningRate = x.i.OpeningRate, IsActive = x.i.IsActive,
            })
            .OrderBy(d => d.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The item row is saved first. Then, if it qualifies, an opening cost layer is added, and only
    /// after that is the creation audited. The returned value is the new item id.
    /// </summary>
    public async Task<long> CreateItemAsync(long companyId, CreateItemRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // ConversionFactor and AltUnitId are stored independently. The opening quantity and
        // opening rate are copied as sent, and an opening quantity gets a cost layer at the
        // opening rate in the company's default godown below.
        var item = new Item
        {
            CompanyId = companyId, Code = request.Code, Name = request.Name, CategoryId = request.CategoryId, BrandId = request.BrandId,
            UnitId = request.UnitId, AltUnitId = request.AltUnitId, ConversionFactor = request.ConversionFactor, HsnSac = request.HsnSac,
            GstRateId = request.GstRateId, PurchaseRate = request.PurchaseRate, SalesRate = request.SalesRate, Mrp = request.Mrp,
            OpeningQty = request.OpeningQty, OpeningRate = request.OpeningRate, MinStock = request.MinStock, MaxStock = request.MaxStock, ReorderLevel = request.ReorderLevel,
            Barcode = request.Barcode, BatchApplicable = request.BatchApplicable, SerialApplicable = request.SerialApplicable, ExpiryApplicable = request.ExpiryApplicable, CreatedBy = userId,
        };
        _db.Items.Add(item);
        // Any DbUpdateException from saving the item is reported as DUPLICATE. In that case no
        // cost layer and no audit entry are written.
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "An item with this code or barcode already exists."); }
        // A layer is added only when the opening quantity is positive and the company has a
        // DefaultGodownId. A null godown id fails the is long pattern, so the layer is skipped.
        // FirstAsync throws if the company row is missing.
        if (item.OpeningQty > 0 && await _db.Companies.Where(c => c.Id == companyId).Select(c => c.DefaultGodownId).FirstAsync(cancellationToken) is long godownId)
        {
            // Dated at the start of the company's first year, so that FIFO issues it before any purchase.
            var openingDate = await _db.FinancialYears.Where(f => f.CompanyId == companyId).MinAsync(f => (DateOnly?)f.StartDate, cancellationToken);
            // QtyOriginal and QtyRemaining both start at the opening quantity. The source fields
            // point back at this item under the "item" reference type. With no financial years,
            // the layer is dated today in UTC.
            _db.StockCostLayers.Add(new StockCostLayer
            {
                CompanyId = companyId, ItemId = item.Id, GodownId = godownId, QtyOriginal = item.OpeningQty, QtyRemaining = item.OpeningQty, Rate = item.OpeningRate,
                TxnDate = openingDate ?? DateOnly.FromDateTime(DateTime.UtcNow), SourceType = StockCostLayerSourceType.Opening, SourceReferenceType = "item", SourceReferenceId = item.Id,
                CreatedBy = userId, CreatedAt = DateTime.UtcNow,
            });
            // This second save writes only the cost layer; the item is already stored.
            await _db.SaveChangesAsync(cancellationToken);
        }
        // The audit entry is written whether or not a cost layer was added.
        await _audit.LogAsync(userId, "create", "item", item.Id, companyId: companyId, cancellationToken: cancellationToken);
        return item.Id;
    }

    public async Task SetItemActiveAsync(long companyId, long itemId, bool isActive, CancellationToken cancellationToken = default)
    {
        // Only the item row changes here. No cost layers or other rows are touched.
        var item = await _db.Items.FirstOrDefaultAsync(i => i.Id == itemId && i.CompanyId == companyId, cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Item not found.");
        item.IsActive = isActive; // never delete a master — deactivate
        await _db.SaveChangesAsync(cancellationToken);
        await _audit.LogAsync(null, isActive ? "enable" : "disable", "item", itemId, companyId: companyId, cancellationToken: cancellationToken);
    }

    // ---------------------------- Payment modes -----------------------------

    public async Task<IReadOnlyList<PaymentModeDto>> ListPaymentModesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Payment modes are sorted by name. RequiresChequeDetails is passed through for callers to
        // act on.
        return await _db.PaymentModes.Where(p => p.CompanyId == companyId).OrderBy(p => p.Name)
            .Select(p => new PaymentModeDto(p.Id, p.Name, p.RequiresChequeDetails, p.IsActive)).ToListAsync(cancellationToken);
    }

    public async Task<long> CreatePaymentModeAsync(long companyId, CreatePaymentModeRequest request, CancellationToken cancellationToken = default)
    {
        // The name is the only field the duplicate message refers to.
        var entity = new PaymentMode { CompanyId = companyId, Name = request.Name, RequiresChequeDetails = request.RequiresChequeDetails };
        _db.PaymentModes.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A payment mode with this name already exists."); }
        return entity.Id;
    }

    // ---------------------------- Cost centres ------------------------------

    public async Task<IReadOnlyList<CostCentreDto>> ListCostCentresAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // The rows are loaded into memory first, so parent names can be resolved without a
        // self-join.
        var rows = await _db.CostCentres.Where(c => c.CompanyId == companyId).OrderBy(c => c.Name).ToListAsync(cancellationToken);
        // The dictionary holds only this company's cost centres, keyed by id.
        var namesById = rows.ToDictionary(c => c.Id, c => c.Name);
        // A parent id with no match in the dictionary gives a null parent name, not an exception,
        // because GetValueOrDefault returns null for a missing string key. A root cost centre also
        // has a null parent name.
        return rows.Select(c => new CostCentreDto(c.Id, c.Name, c.ParentCostCentreId, c.ParentCostCentreId.HasValue ? namesById.GetValueOrDefault(c.ParentCostCentreId.Value) : null, c.IsActive)).ToList();
    }

    public async Task<long> CreateCostCentreAsync(long companyId, CreateCostCentreRequest request, CancellationToken cancellationToken = default)
    {
        // ParentCostCentreId is stored as sent, and a null parent makes a root cost centre.
        var entity = new CostCentre { CompanyId = companyId, Name = request.Name, ParentCostCentreId = request.ParentCostCentreId };
        _db.CostCentres.Add(entity);
        try { await _db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("DUPLICATE", "A cost centre with this name already exists."); }
        return entity.Id;
    }
}
