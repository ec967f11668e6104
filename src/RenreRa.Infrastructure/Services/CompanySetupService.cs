/*
 * Reads and writes a company's master data through one EF Core context: companies and their
 * settings, logo files, financial years, account groups, ledgers, opening balances, voucher types,
 * and read-only voucher listings. Methods that write build or change tracked entities and then
 * call SaveChangesAsync, so changes queued earlier in a call are saved together with the new row.
 * Most queries filter by the companyId passed in. Creating a company saves twice, because its
 * voucher types need the Id the database assigns. Failures are raised as AccountingException with
 * a code such as NOT_FOUND, INVALID_LOGO, FY_OVERLAP or DUPLICATE.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class CompanySetupService : ICompanySetupService
{
    /// <summary>
    /// Maps each accepted logo MIME type to the extension of the saved file. The lookup ignores
    /// case, so "IMAGE/PNG" matches and yields ".png", and image/jpeg is saved as ".jpg".
    /// </summary>
    private static readonly Dictionary<string, string> AllowedLogoContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/gif"] = ".gif"
    };

    /// <summary>
    /// Upper bound on the declared logo size: 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxLogoBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Unit of work for every method here. Tracked changes made earlier in a call are written by
    /// that call's next SaveChangesAsync.
    /// </summary>
    private readonly FinanceDbContext _dbContext;
    /// <summary>
    /// Supplies ContentRootPath, the base folder under which logo files are written.
    /// </summary>
    private readonly IHostEnvironment _hostEnvironment;

    public CompanySetupService(FinanceDbContext dbContext, IHostEnvironment hostEnvironment)
    {
        _dbContext = dbContext;
        _hostEnvironment = hostEnvironment;
    }

    /// <summary>
    /// Returns only active companies, sorted by name. The projection runs in the database, so no
    /// Company entities are tracked. Unlike the other list methods, it takes no company filter.
    /// </summary>
    public async Task<IReadOnlyList<CompanyDto>> ListCompaniesAsync(CancellationToken cancellationToken = default)
    {
        return await _dbContext.Companies
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new CompanyDto(
                c.Id, c.Name, c.LegalName, c.Gstin, c.Pan, c.State, c.StateCode, c.IsActive, c.DefaultCustomerLedgerId))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The first save makes the database assign company.Id. Only then can voucher types reference
    /// it, so they are added afterwards and written by a second save.
    /// </summary>
    public async Task<long> CreateCompanyAsync(CreateCompanyRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        var company = new Company
        {
            Name = request.Name,
            LegalName = request.LegalName,
            Gstin = request.Gstin,
            Pan = request.Pan,
            State = request.State,
            StateCode = request.StateCode,
            City = request.City,
            Address = request.Address,
            Pincode = request.Pincode,
            CreatedBy = userId
        };

        _dbContext.Companies.Add(company);
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Each tuple supplies a code, name and prefix, and every new company gets the same set
        // from DataSeeder.VoucherTypes.
        foreach (var (code, name, prefix) in DataSeeder.VoucherTypes)
            _dbContext.VoucherTypes.Add(new VoucherType { CompanyId = company.Id, Code = code, Name = name, Prefix = prefix });
        await _dbContext.SaveChangesAsync(cancellationToken);
        return company.Id;
    }

    /// <summary>
    /// A missing id becomes a NOT_FOUND exception rather than a null result. IsActive is not
    /// checked, so inactive companies are returned too.
    /// </summary>
    public async Task<CompanySettingsDto> GetCompanySettingsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        var company = await _dbContext.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Company not found.");

        // Arguments are positional, so their order must match the DTO constructor. Adding a
        // setting means adding it here, in UpdateCompanySettingsAsync and in the DTO.
        return new CompanySettingsDto(
            company.Id,
            company.Name,
            company.LegalName,
            company.Gstin,
            company.Pan,
            company.Phone,
            company.Email,
            company.Address,
            company.City,
            company.State,
            company.StateCode,
            company.Pincode,
            company.LogoPath,
            company.InvoiceTerms,
            company.InvoiceFooterNote,
            company.DefaultCustomerLedgerId,
            company.SalesLedgerId,
            company.PurchaseLedgerId,
            company.OutputCgstLedgerId,
            company.OutputSgstLedgerId,
            company.OutputIgstLedgerId,
            company.InputCgstLedgerId,
            company.InputSgstLedgerId,
            company.InputIgstLedgerId,
            company.RoundOffLedgerId,
            company.DefaultGodownId,
            company.InventoryLedgerId,
            company.CogsLedgerId,
            company.PdcReceivableLedgerId,
            company.PdcPayableLedgerId,
            company.TdsPayableLedgerId,
            company.TcsPayableLedgerId,
            company.BankChargesLedgerId,
            company.RetainedEarningsLedgerId,
            company.AssetDisposalLedgerId,
            company.MigrationOpeningBalanceLedgerId,
            company.NegativeStockPolicy,
            company.StockValuationMethod,
            company.CreditLimitPolicy);
    }

    /// <summary>
    /// Every editable field is replaced by whatever the request holds, so callers must send the
    /// full settings, not only changed ones. LogoPath and IsActive are not touched here.
    /// </summary>
    public async Task UpdateCompanySettingsAsync(long companyId, UpdateCompanySettingsRequest request, CancellationToken cancellationToken = default)
    {
        var company = await _dbContext.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company is null)
        {
            throw new AccountingException("NOT_FOUND", "Company not found.");
        }

        company.Name = request.Name;
        company.LegalName = request.LegalName;
        company.Gstin = request.Gstin;
        company.Pan = request.Pan;
        company.Phone = request.Phone;
        company.Email = request.Email;
        company.Address = request.Address;
        company.City = request.City;
        company.State = request.State;
        company.StateCode = request.StateCode;
        company.Pincode = request.Pincode;
        company.InvoiceTerms = request.InvoiceTerms;
        company.InvoiceFooterNote = request.InvoiceFooterNote;
        company.RetainedEarningsLedgerId = request.RetainedEarningsLedgerId;
        company.AssetDisposalLedgerId = request.AssetDisposalLedgerId;
        company.MigrationOpeningBalanceLedgerId = request.MigrationOpeningBalanceLedgerId;
        company.DefaultCustomerLedgerId = request.DefaultCustomerLedgerId;
        company.SalesLedgerId = request.SalesLedgerId;
        company.PurchaseLedgerId = request.PurchaseLedgerId;
        company.OutputCgstLedgerId = request.OutputCgstLedgerId;
        company.OutputSgstLedgerId = request.OutputSgstLedgerId;
        company.OutputIgstLedgerId = request.OutputIgstLedgerId;
        company.InputCgstLedgerId = request.InputCgstLedgerId;
        company.InputSgstLedgerId = request.InputSgstLedgerId;
        company.InputIgstLedgerId = request.InputIgstLedgerId;
        company.RoundOffLedgerId = request.RoundOffLedgerId;
        company.DefaultGodownId = request.DefaultGodownId;
        company.InventoryLedgerId = request.InventoryLedgerId;
        company.CogsLedgerId = request.CogsLedgerId;
        company.PdcReceivableLedgerId = request.PdcReceivableLedgerId;
        company.PdcPayableLedgerId = request.PdcPayableLedgerId;
        company.TdsPayableLedgerId = request.TdsPayableLedgerId;
        company.TcsPayableLedgerId = request.TcsPayableLedgerId;
        company.BankChargesLedgerId = request.BankChargesLedgerId;
        company.NegativeStockPolicy = request.NegativeStockPolicy;
        company.StockValuationMethod = request.StockValuationMethod;
        company.CreditLimitPolicy = request.CreditLimitPolicy;

        // One save writes all changes. EF updates only the properties whose values actually
        // changed on the tracked entity.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Checks run in this order: the company must exist, then the content type, then the declared
    /// length. Only after that is the stream written to wwwroot/uploads/logos and the web path
    /// stored on the company. Example: company 7 uploading image/jpeg of 500,000 bytes gets
    /// "/uploads/logos/7.jpg".
    /// </summary>
    public async Task<string> UploadCompanyLogoAsync(
        long companyId,
        Stream content,
        string fileName,
        string contentType,
        long contentLength,
        CancellationToken cancellationToken = default)
    {
        var company = await _dbContext.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Company not found.");

        // The saved file's extension comes from the content type through this lookup.
        if (!AllowedLogoContentTypes.TryGetValue(contentType, out var extension))
        {
            throw new AccountingException("INVALID_LOGO", "Logo must be a PNG, JPEG, or GIF image.");
        }

        // Zero and negative lengths are rejected along with anything above MaxLogoBytes. A length
        // of 2,097,152 passes, while 2,097,153 fails.
        if (contentLength <= 0 || contentLength > MaxLogoBytes)
        {
            throw new AccountingException("INVALID_LOGO", "Logo must be under 2MB.");
        }

        var folder = Path.Combine(_hostEnvironment.ContentRootPath, "wwwroot", "uploads", "logos");
        // Creates the folder and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(folder);

        // The name depends only on the company id and the type. Re-uploading the same type
        // therefore replaces the file. A different type writes a new file, and LogoPath then
        // points at it.
        var savedFileName = $"{companyId}{extension}";
        var path = Path.Combine(folder, savedFileName);

        // FileMode.Create truncates an existing file. The block disposes the stream before the
        // database save, so LogoPath is stored only after the bytes have been written and the file
        // closed.
        await using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            await content.CopyToAsync(fileStream, cancellationToken);
        }

        // The web path uses forward slashes regardless of the separator Path.Combine used for the
        // physical path.
        var relativePath = $"/uploads/logos/{savedFileName}";
        company.LogoPath = relativePath;
        await _dbContext.SaveChangesAsync(cancellationToken);
        return relativePath;
    }

    /// <summary>
    /// Lists newest years first by StartDate, and includes closed years.
    /// </summary>
    public async Task<IReadOnlyList<FinancialYearDto>> ListFinancialYearsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.FinancialYears
            .Where(f => f.CompanyId == companyId)
            .OrderByDescending(f => f.StartDate)
            .Select(f => new FinancialYearDto(f.Id, f.Code, f.StartDate, f.EndDate, f.IsClosed))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Equal start and end dates fail the first check, so a year must span at least two days. Next,
    /// the range is compared against all of this company's years before the row is inserted.
    /// </summary>
    public async Task<long> CreateFinancialYearAsync(long companyId, CreateFinancialYearRequest request, CancellationToken cancellationToken = default)
    {
        if (request.StartDate >= request.EndDate)
        {
            throw new AccountingException("INVALID_FY_RANGE", "Start date must be before end date.");
        }

        // Two ranges overlap when each starts on or before the other ends. Because both bounds are
        // inclusive, a year ending on day D clashes with a new one starting on D, but not with one
        // starting on D+1.
        var overlapping = await _dbContext.FinancialYears
            .Where(f => f.CompanyId == companyId && f.StartDate <= request.EndDate && f.EndDate >= request.StartDate)
            .Select(f => f.Code)
            .FirstOrDefaultAsync(cancellationToken);

        // Only one overlapping code is reported even if several overlap, and with no OrderBy which
        // one is unspecified.
        if (overlapping is not null)
        {
            throw new AccountingException("FY_OVERLAP", $"This date range overlaps existing financial year {overlapping}.");
        }

        var fy = new FinancialYear
        {
            CompanyId = companyId,
            Code = request.Code,
            StartDate = request.StartDate,
            EndDate = request.EndDate
        };

        _dbContext.FinancialYears.Add(fy);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return fy.Id;
    }

    /// <summary>
    /// Loads all of the company's groups, inactive ones included, in one query. The tree is then
    /// built in memory, so nesting costs no further queries.
    /// </summary>
    public async Task<IReadOnlyList<AccountGroupDto>> ListAccountGroupTreeAsync(long companyId, CancellationToken cancellationToken = default)
    {
        var groups = await _dbContext.AccountGroups
            .Where(g => g.CompanyId == companyId)
            .OrderBy(g => g.Name)
            .ToListAsync(cancellationToken);

        // Root groups collect under the null key. A lookup returns an empty sequence for a missing
        // key, so leaf groups end up with empty Children lists.
        var byParent = groups.ToLookup(g => g.ParentGroupId);

        // Each group's Children holds the groups whose ParentGroupId equals its Id, and siblings
        // keep the name order from the query. A group whose parent is not in this company's set is
        // never reached from the roots and is left out. Groups in a parent cycle are left out too,
        // which also keeps the recursion finite.
        List<AccountGroupDto> Build(long? parentId) =>
            byParent[parentId]
                .Select(g => new AccountGroupDto(g.Id, g.ParentGroupId, g.Name, g.Nature, g.AffectsPl, g.IsSystem, g.IsActive)
                {
                    Children = Build(g.Id)
                })
                .ToList();

        // Starting from null returns only the top-level groups, with descendants nested inside
        // them.
        return Build(null);
    }

    /// <summary>
    /// Unlike the tree, this returns only active groups, as a flat list with Children not
    /// populated.
    /// </summary>
    public async Task<IReadOnlyList<AccountGroupDto>> ListAccountGroupsFlatAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.AccountGroups
            .Where(g => g.CompanyId == companyId && g.IsActive)
            .OrderBy(g => g.Name)
            .Select(g => new AccountGroupDto(g.Id, g.ParentGroupId, g.Name, g.Nature, g.AffectsPl, g.IsSystem, g.IsActive))
            .ToListAsync(cancellationToken);
    }

    public async Task<long> CreateAccountGroupAsync(long companyId, CreateAccountGroupRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        var group = new AccountGroup
        {
            CompanyId = companyId,
            ParentGroupId = request.ParentGroupId,
            Name = request.Name,
            Nature = request.Nature,
            AffectsPl = request.AffectsPl,
            CreatedBy = userId
        };

        _dbContext.AccountGroups.Add(group);

        // Any DbUpdateException from this save is reported as a duplicate name under the same
        // parent, whatever the database's actual cause.
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            throw new AccountingException("DUPLICATE", "A group with this name already exists under the same parent.");
        }

        return group.Id;
    }

    /// <summary>
    /// The inner join on account groups drops any ledger whose group row does not exist. Inactive
    /// ledgers are included.
    /// </summary>
    public async Task<IReadOnlyList<LedgerDto>> ListLedgersAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Ledgers
            .Where(l => l.CompanyId == companyId)
            .Join(_dbContext.AccountGroups, l => l.AccountGroupId, g => g.Id, (l, g) => new { l, g })
            .OrderBy(x => x.l.Name)
            .Select(x => new LedgerDto(
                x.l.Id,
                x.l.AccountGroupId,
                x.g.Name,
                x.l.Code,
                x.l.Name,
                x.l.LedgerType,
                x.l.Gstin,
                x.l.State,
                x.l.CreditLimit,
                x.l.IsSystem,
                x.l.IsActive,
                x.l.BankAccountNo,
                x.l.IsDefaultBank))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// If the new ledger is the default bank, it must have an account number. The flag is then
    /// cleared on the company's current default bank ledgers. Those changes stay pending and are
    /// saved together with the insert, so the old flags are cleared only if the whole save
    /// succeeds.
    /// </summary>
    public async Task<long> CreateLedgerAsync(long companyId, CreateLedgerRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        if (request.IsDefaultBank)
        {
            if (string.IsNullOrWhiteSpace(request.BankAccountNo))
            {
                throw new AccountingException("BANK_ACCOUNT_REQUIRED", "Bank account number is required for a default bank ledger.");
            }

            // The query is tracked, so setting IsDefaultBank to false below is picked up by the
            // later SaveChangesAsync.
            var currentDefaults = _dbContext.Ledgers
                .Where(l => l.CompanyId == companyId && l.IsDefaultBank)
                .ToList();
            foreach (var existing in currentDefaults)
            {
                existing.IsDefaultBank = false;
            }
        }

        var ledger = new Ledger
        {
            CompanyId = companyId,
            AccountGroupId = request.AccountGroupId,
            Code = request.Code,
            Name = request.Name,
            LedgerType = request.LedgerType,
            Gstin = request.Gstin,
            Pan = request.Pan,
            State = request.State,
            StateCode = request.StateCode,
            City = request.City,
            Address = request.Address,
            Pincode = request.Pincode,
            CreditLimit = request.CreditLimit,
            CreditDays = request.CreditDays,
            BankAccountNo = request.BankAccountNo,
            BankIfsc = request.BankIfsc,
            BankName = request.BankName,
            BankBranch = request.BankBranch,
            BankAccountType = request.BankAccountType,
            IsDefaultBank = request.IsDefaultBank,
            CreatedBy = userId
        };

        _dbContext.Ledgers.Add(ledger);

        // As with groups, every DbUpdateException is mapped to DUPLICATE, though the message names
        // the ledger code.
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            throw new AccountingException("DUPLICATE", "A ledger with this code already exists for this company.");
        }

        return ledger.Id;
    }

    /// <summary>
    /// Works as an upsert keyed by company, financial year and ledger. An existing row has its
    /// amount and balance type overwritten; otherwise a new row is added. A zero amount is stored
    /// like any other.
    /// </summary>
    public async Task SetLedgerOpeningBalanceAsync(
        long companyId,
        long financialYearId,
        long ledgerId,
        decimal amount,
        BalanceType balanceType,
        CancellationToken cancellationToken = default)
    {
        var existing = await _dbContext.LedgerOpeningBalances
            .FirstOrDefaultAsync(o => o.CompanyId == companyId && o.FinancialYearId == financialYearId && o.LedgerId == ledgerId, cancellationToken);

        if (existing is null)
        {
            _dbContext.LedgerOpeningBalances.Add(new LedgerOpeningBalance
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                LedgerId = ledgerId,
                Amount = amount,
                BalanceType = balanceType
            });
        }
        else
        {
            existing.Amount = amount;
            existing.BalanceType = balanceType;
        }

        // A single save either inserts the new row or updates the tracked existing one.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns only active voucher types, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<VoucherTypeDto>> ListVoucherTypesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.VoucherTypes
            .Where(t => t.CompanyId == companyId && t.IsActive)
            .OrderBy(t => t.Name)
            .Select(t => new VoucherTypeDto(t.Id, t.Code, t.Name, t.Prefix))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Optional filters are added to the joined query only when supplied. A null status or null
    /// type code means no filter on that column.
    /// </summary>
    public async Task<IReadOnlyList<VoucherListItemDto>> ListVouchersAsync(
        long companyId,
        long financialYearId,
        VoucherStatus? status = null,
        string? voucherTypeCode = null,
        CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Vouchers
            .Where(v => v.CompanyId == companyId && v.FinancialYearId == financialYearId)
            .Join(_dbContext.VoucherTypes, v => v.VoucherTypeId, t => t.Id, (v, t) => new { v, t });

        if (status.HasValue)
        {
            query = query.Where(x => x.v.Status == status);
        }

        if (voucherTypeCode is not null)
        {
            // The type code is compared exactly as passed to the database query.
            query = query.Where(x => x.t.Code == voucherTypeCode);
        }

        // Rows are ordered by voucher Id, not by VoucherDate, and Take(200) keeps the 200 highest
        // ids. Older vouchers beyond that cap are not returned.
        return await query
            .OrderByDescending(x => x.v.Id)
            .Take(200)
            .Select(x => new VoucherListItemDto(
                x.v.Id,
                x.v.VoucherNumber,
                x.v.VoucherDate,
                x.t.Code,
                x.t.Name,
                x.v.Status,
                x.v.TotalDebit,
                x.v.TotalCredit,
                x.v.Narration))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Looks up the voucher by id alone, without a company or financial-year filter, and returns
    /// null instead of throwing when it is not found.
    /// </summary>
    public async Task<VoucherWithEntriesDto?> GetVoucherWithEntriesAsync(long voucherId, CancellationToken cancellationToken = default)
    {
        var voucher = await _dbContext.Vouchers
            .Where(v => v.Id == voucherId)
            .Join(_dbContext.VoucherTypes, v => v.VoucherTypeId, t => t.Id, (v, t) => new VoucherListItemDto(
                v.Id, v.VoucherNumber, v.VoucherDate, t.Code, t.Name, v.Status, v.TotalDebit, v.TotalCredit, v.Narration))
            .FirstOrDefaultAsync(cancellationToken);

        if (voucher is null)
        {
            return null;
        }

        // The inner join with ledgers adds each line's ledger code and name. Any entry whose
        // ledger row does not exist is left out of the result.
        var entries = await _dbContext.VoucherEntries
            .Where(e => e.VoucherId == voucherId)
            .OrderBy(e => e.LineNo)
            .Join(_dbContext.Ledgers, e => e.LedgerId, l => l.Id, (e, l) => new VoucherEntryLineDto(
                e.LineNo, e.LedgerId, l.Code, l.Name, e.EntryType, e.Amount, e.Narration))
            .ToListAsync(cancellationToken);

        return new VoucherWithEntriesDto(voucher, entries);
    }
}
