/*
 * Tracks fixed assets from purchase to disposal, posting each accounting effect as a journal
 * voucher through the voucher service. Categories and draft assets are plain inserts.
 * Capitalization, depreciation, transfer and disposal each lock the asset row, check its status,
 * change ledgers or location, save, audit and commit as one unit. Status moves Draft to Active,
 * then to FullyDepreciated or Disposed, and each step accepts only certain statuses. Depreciation
 * entries are the one store of accumulated depreciation: the read and disposal methods sum them
 * and subtract from the capitalized value to get net book value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.FixedAssets;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class FixedAssetService : IFixedAssetService
{
    /// <summary>
    /// Shared by every method; its CurrentTransaction decides whether a mutating method opens and
    /// closes its own transaction or joins one the caller already started.
    /// </summary>
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _vouchers;
    private readonly IAuditService _audit;

    public FixedAssetService(FinanceDbContext dbContext, IVoucherService vouchers, IAuditService audit)
    {
        _db = dbContext;
        _vouchers = vouchers;
        _audit = audit;
    }

    /// <summary>
    /// Only active categories of the given company are returned, ordered by name, with the DTO
    /// projected inside the query so no entities are tracked.
    /// </summary>
    public async Task<IReadOnlyList<AssetCategoryDto>> ListAssetCategoriesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _db.AssetCategories
            .Where(c => c.CompanyId == companyId && c.IsActive)
            .OrderBy(c => c.Name)
            .Select(c => new AssetCategoryDto(c.Id, c.Name, c.AssetLedgerId, c.AccumulatedDepreciationLedgerId,
                c.DepreciationExpenseLedgerId, c.DefaultDepreciationMethod, c.DefaultDepreciationRate))
            .ToListAsync(cancellationToken);
    }

    public async Task<long> CreateAssetCategoryAsync(long companyId, CreateAssetCategoryRequest request, CancellationToken cancellationToken = default)
    {
        var category = new AssetCategory
        {
            CompanyId = companyId,
            Name = request.Name,
            AssetLedgerId = request.AssetLedgerId,
            AccumulatedDepreciationLedgerId = request.AccumulatedDepreciationLedgerId,
            DepreciationExpenseLedgerId = request.DepreciationExpenseLedgerId,
            DefaultDepreciationMethod = request.DefaultDepreciationMethod,
            DefaultDepreciationRate = request.DefaultDepreciationRate,
        };
        // Nothing is checked before the insert, so a clash on name surfaces only when the save
        // fails.
        _db.AssetCategories.Add(category);
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // A failed save is reported to the caller as a DUPLICATE accounting error instead of
            // the raw database exception.
            throw new AccountingException("DUPLICATE", "An asset category with this name already exists.");
        }
        return category.Id;
    }

    public async Task<long> CreateAssetAsync(CreateFixedAssetRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // Zero and negative purchase values are refused here, before anything is tracked by the
        // context; residual value and depreciation rate are stored as given.
        if (request.PurchaseValue <= 0)
        {
            throw new AccountingException("INVALID_ASSET", "Purchase value must be greater than zero.");
        }

        if (request.UsefulLifeYears <= 0)
        {
            throw new AccountingException("INVALID_ASSET", "Useful life must be greater than zero.");
        }

        // A new asset always starts as Draft with no capitalized value, so the value readers
        // report a net book value of 0 until it is capitalized.
        var asset = new FixedAsset
        {
            CompanyId = request.CompanyId,
            AssetCode = request.AssetCode,
            AssetName = request.AssetName,
            CategoryId = request.CategoryId,
            PurchaseDate = request.PurchaseDate,
            SupplierLedgerId = request.SupplierLedgerId,
            InvoiceReference = request.InvoiceReference,
            PurchaseValue = request.PurchaseValue,
            GstAmount = request.GstAmount,
            Location = request.Location,
            BranchId = request.BranchId,
            CostCentreId = request.CostCentreId,
            UsefulLifeYears = request.UsefulLifeYears,
            DepreciationMethod = request.DepreciationMethod,
            DepreciationRate = request.DepreciationRate,
            ResidualValue = request.ResidualValue,
            Status = FixedAssetStatus.Draft,
            CreatedBy = userId,
            CreatedAt = DateTime.UtcNow,
        };
        _db.FixedAssets.Add(asset);
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            throw new AccountingException("DUPLICATE", "An asset with this code already exists.");
        }
        return asset.Id;
    }

    /// <summary>
    /// Turns a Draft asset into an Active one by posting Dr category asset ledger / Cr supplier
    /// ledger and recording the capitalization details on the asset.
    /// </summary>
    public async Task<CapitalizeAssetResult> CapitalizeAssetAsync(long assetId, CapitalizeAssetRequest request, long userId,
        string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        // When a caller already holds a transaction on this context, no new one is begun and the
        // transaction variable stays null, so this method neither commits nor rolls back and the
        // caller keeps control of the outcome.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            // FOR UPDATE locks the asset row until the transaction ends, so two concurrent calls
            // for the same asset run one after the other and the second sees the status the first
            // wrote. The interpolated id is sent as a query parameter.
            var asset = await _db.FixedAssets
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_fixed_asset WHERE Id = {assetId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Asset not found.");
            // Restricting this to Draft keeps an asset from being capitalized, and its voucher
            // posted, more than once.
            if (asset.Status != FixedAssetStatus.Draft)
            {
                throw new AccountingException("INVALID_STATE", $"Only a draft asset can be capitalized (current status: {asset.Status.ToString().ToLowerInvariant()}).");
            }

            // The supplier ledger is the credit side of the voucher, so without it the entries
            // cannot balance.
            if (asset.SupplierLedgerId is null)
            {
                throw new AccountingException("INVALID_ASSET", "A supplier ledger is required to capitalize an asset (Dr Fixed Asset / Cr Supplier). CWIP-based capitalization is not built in this slice.");
            }

            // Checked before any voucher is built, so a closed company or financial year stops the
            // call with nothing written.
            await _vouchers.AssertCompanyAndFyOpenAsync(asset.CompanyId, request.FinancialYearId, cancellationToken);

            // FirstAsync throws if the category row no longer exists, which the catch block turns
            // into a rollback.
            var category = await _db.AssetCategories.FirstAsync(c => c.Id == asset.CategoryId, cancellationToken);
            if (category.AssetLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", $"No Fixed Asset ledger is configured for category \"{category.Name}\".");
            }

            // An explicit capitalized value overrides the purchase value. For example, purchase
            // value 100000 with no override gives Dr asset ledger 100000 / Cr supplier 100000; GST
            // is not added to the amount.
            var capitalizedValue = request.CapitalizedValue ?? asset.PurchaseValue;
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = category.AssetLedgerId.Value, EntryType = BalanceType.Debit, Amount = capitalizedValue, Narration = $"Capitalization — {asset.AssetName}" },
                new() { LedgerId = asset.SupplierLedgerId.Value, EntryType = BalanceType.Credit, Amount = capitalizedValue, Narration = $"Capitalization — {asset.AssetName}" },
            };
            // The voucher is created and then posted in two calls; a failure in either ends up in
            // the catch block below.
            var voucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = asset.CompanyId,
                FinancialYearId = request.FinancialYearId,
                VoucherTypeCode = "JOURNAL",
                VoucherDate = request.CapitalizationDate,
                Narration = $"Fixed Asset Capitalization — {asset.AssetName} ({asset.AssetCode})",
                ReferenceNumber = asset.InvoiceReference,
                Entries = entries,
            }, userId, cancellationToken);
            await _vouchers.PostVoucherAsync(voucher.Id, userId, cancellationToken);

            // Active is the status that depreciation, transfer and disposal accept, and the
            // voucher id links the asset back to its capitalization entry.
            asset.Status = FixedAssetStatus.Active;
            asset.CapitalizationDate = request.CapitalizationDate;
            asset.CapitalizedValue = capitalizedValue;
            asset.CapitalizationVoucherId = voucher.Id;
            await _db.SaveChangesAsync(cancellationToken);

            // The audit call sits inside the try, so an exception from it also rolls back the
            // asset update when this method owns the transaction.
            await _audit.LogAsync(userId, "post", "fixed_asset", assetId, null,
                new { voucherId = voucher.Id, capitalizedValue }, null, ipAddress, null, asset.CompanyId, cancellationToken);

            // Commit happens only for a transaction this method opened; a caller's transaction is
            // left for the caller to commit.
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }

            return new CapitalizeAssetResult(assetId, voucher.Id);
        }
        catch
        {
            // Rollback runs only on an owned transaction, and the bare throw rethrows the original
            // exception with its stack trace.
            if (transaction is not null)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns null for an unknown id. Net book value is the capitalized value (0 if never
    /// capitalized) less the sum of all depreciation entries; e.g. 100000 capitalized with charges
    /// of 10000 and 9000 gives 81000.
    /// </summary>
    public async Task<AssetCurrentValueDto?> GetAssetCurrentValueAsync(long assetId, CancellationToken cancellationToken = default)
    {
        var asset = await _db.FixedAssets.FirstOrDefaultAsync(a => a.Id == assetId, cancellationToken);
        if (asset is null)
        {
            return null;
        }

        var accumulatedDepreciation = await _db.AssetDepreciationEntries
            .Where(e => e.AssetId == assetId)
            .SumAsync(e => e.DepreciationAmount, cancellationToken);
        var nbv = (asset.CapitalizedValue ?? 0) - accumulatedDepreciation;
        // Building the asset DTO costs one or two more queries for the category and branch names.
        return new AssetCurrentValueDto(await ToFixedAssetDtoAsync(asset, cancellationToken), accumulatedDepreciation, nbv);
    }

    /// <summary>
    /// Charges one period of depreciation: Dr depreciation expense / Cr accumulated depreciation,
    /// recording an entry that later sums rely on, and marks the asset FullyDepreciated once its
    /// closing value reaches the residual value.
    /// </summary>
    public async Task<RunDepreciationResult> RunDepreciationAsync(long assetId, RunDepreciationRequest request, long userId,
        string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            var asset = await _db.FixedAssets
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_fixed_asset WHERE Id = {assetId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Asset not found.");
            // FullyDepreciated and Disposed assets are refused, which stops charges once the asset
            // is used up or gone.
            if (asset.Status != FixedAssetStatus.Active)
            {
                throw new AccountingException("INVALID_STATE", $"Only an active asset can be depreciated (current status: {asset.Status.ToString().ToLowerInvariant()}).");
            }

            // Only an entry with exactly the same start and end dates counts as a repeat for this
            // asset.
            var alreadyExists = await _db.AssetDepreciationEntries.AnyAsync(e =>
                e.AssetId == assetId && e.PeriodStart == request.PeriodStart && e.PeriodEnd == request.PeriodEnd, cancellationToken);
            if (alreadyExists)
            {
                throw new AccountingException("ALREADY_DEPRECIATED", $"This asset already has a depreciation entry for {request.PeriodStart} to {request.PeriodEnd}.");
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(asset.CompanyId, request.FinancialYearId, cancellationToken);

            var category = await _db.AssetCategories.FirstAsync(c => c.Id == asset.CategoryId, cancellationToken);
            if (category.AccumulatedDepreciationLedgerId is null || category.DepreciationExpenseLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", $"Depreciation ledgers are not fully configured for category \"{category.Name}\".");
            }

            // Opening value is cost less everything charged before this period; e.g. cost 100000
            // with 20000 already charged opens at 80000.
            var accumulatedBefore = await _db.AssetDepreciationEntries
                .Where(e => e.AssetId == assetId)
                .SumAsync(e => e.DepreciationAmount, cancellationToken);
            var openingValue = (asset.CapitalizedValue ?? 0) - accumulatedBefore;
            // The period length in months and the asset's method, rate, life and residual value
            // are passed to the calculator, which returns the charge and the closing value used
            // below.
            var months = DepreciationCalculator.PeriodMonths(request.PeriodStart, request.PeriodEnd);
            var charge = DepreciationCalculator.Compute(openingValue, asset.CapitalizedValue ?? 0, asset.ResidualValue,
                asset.UsefulLifeYears, asset.DepreciationMethod, asset.DepreciationRate, months);

            // This path saves the status change and commits without any voucher, depreciation
            // entry or audit record, and the result carries a null voucher, a zero charge and the
            // fully-depreciated flag set.
            if (charge.Charge <= 0)
            {
                // Nothing left to depreciate: mark it as done and stop, without raising a zero-value voucher.
                asset.Status = FixedAssetStatus.FullyDepreciated;
                await _db.SaveChangesAsync(cancellationToken);
                if (transaction is not null)
                {
                    await transaction.CommitAsync(cancellationToken);
                }
                return new RunDepreciationResult(assetId, null, 0, null, true);
            }

            // Both lines carry the same amount, so the voucher balances, and both narrations
            // include the period bounds.
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = category.DepreciationExpenseLedgerId.Value, EntryType = BalanceType.Debit, Amount = charge.Charge, Narration = $"Depreciation — {asset.AssetName} ({request.PeriodStart} to {request.PeriodEnd})" },
                new() { LedgerId = category.AccumulatedDepreciationLedgerId.Value, EntryType = BalanceType.Credit, Amount = charge.Charge, Narration = $"Depreciation — {asset.AssetName} ({request.PeriodStart} to {request.PeriodEnd})" },
            };
            // The voucher is dated at the end of the period it covers.
            var voucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = asset.CompanyId,
                FinancialYearId = request.FinancialYearId,
                VoucherTypeCode = "JOURNAL",
                VoucherDate = request.PeriodEnd,
                Narration = $"Depreciation — {asset.AssetName} ({asset.AssetCode})",
                Entries = entries,
            }, userId, cancellationToken);
            await _vouchers.PostVoucherAsync(voucher.Id, userId, cancellationToken);

            // Opening, charge and closing are stored per period; the register, current-value,
            // report and disposal methods all read these rows.
            _db.AssetDepreciationEntries.Add(new AssetDepreciationEntry
            {
                AssetId = assetId,
                PeriodStart = request.PeriodStart,
                PeriodEnd = request.PeriodEnd,
                OpeningValue = openingValue,
                DepreciationAmount = charge.Charge,
                ClosingValue = charge.ClosingValue,
                VoucherId = voucher.Id,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            });
            // E.g. residual value 5000 and a closing value of 5000 count as fully depreciated, so
            // the next run is refused by the status check.
            var fullyDepreciated = charge.ClosingValue <= asset.ResidualValue;
            if (fullyDepreciated)
            {
                asset.Status = FixedAssetStatus.FullyDepreciated;
            }
            // The new entry and any status change are written in the same save, so they persist or
            // fail together.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "fixed_asset", assetId, null,
                new { voucherId = voucher.Id, depreciation = charge.Charge, kind = "depreciation" }, null, ipAddress, null, asset.CompanyId, cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }

            return new RunDepreciationResult(assetId, voucher.Id, charge.Charge, charge.ClosingValue, fullyDepreciated);
        }
        catch
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            throw;
        }
    }

    /// <summary>
    /// Moves an Active asset to another branch and/or location and keeps a history row; no voucher
    /// is posted and no financial-year check is made, and the audit record is written without an IP
    /// address.
    /// </summary>
    public async Task TransferAssetAsync(long assetId, TransferAssetRequest request, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            var asset = await _db.FixedAssets
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_fixed_asset WHERE Id = {assetId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Asset not found.");
            if (asset.Status != FixedAssetStatus.Active)
            {
                throw new AccountingException("INVALID_STATE", $"Only an active asset can be transferred (current status: {asset.Status.ToString().ToLowerInvariant()}).");
            }

            // The From values are read from the asset before it is updated below, so this row
            // keeps the old branch and location.
            _db.AssetTransfers.Add(new AssetTransfer
            {
                AssetId = assetId,
                TransferDate = request.TransferDate,
                FromBranchId = asset.BranchId,
                ToBranchId = request.ToBranchId,
                FromLocation = asset.Location,
                ToLocation = request.ToLocation,
                Reason = request.Reason,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            });
            // A null target keeps the current value, so a transfer cannot clear a branch or
            // location; e.g. ToBranchId 7 with no ToLocation changes only the branch.
            asset.BranchId = request.ToBranchId ?? asset.BranchId;
            asset.Location = request.ToLocation ?? asset.Location;
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "update", "fixed_asset", assetId, null,
                new { kind = "transfer", toBranchId = request.ToBranchId, toLocation = request.ToLocation }, null, null, null, asset.CompanyId, cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        catch
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            throw;
        }
    }

    /// <summary>
    /// Removes an asset from the books with one voucher that clears cost and accumulated
    /// depreciation, books any proceeds and puts the difference to the company's disposal gain/loss
    /// ledger, then records a disposal snapshot.
    /// </summary>
    public async Task<DisposeAssetResult> DisposeAssetAsync(long assetId, DisposeAssetRequest request, long userId,
        string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            var asset = await _db.FixedAssets
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_fixed_asset WHERE Id = {assetId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Asset not found.");
            // FullyDepreciated assets can still be disposed, but a Draft asset, never capitalized,
            // cannot.
            if (asset.Status != FixedAssetStatus.Active && asset.Status != FixedAssetStatus.FullyDepreciated)
            {
                throw new AccountingException("INVALID_STATE", $"Only an active/fully-depreciated asset can be disposed (current status: {asset.Status.ToString().ToLowerInvariant()}).");
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(asset.CompanyId, request.FinancialYearId, cancellationToken);

            var category = await _db.AssetCategories.FirstAsync(c => c.Id == asset.CategoryId, cancellationToken);
            // The company row supplies the gain/loss ledger used when proceeds differ from book
            // value.
            var company = await _db.Companies.FirstAsync(c => c.Id == asset.CompanyId, cancellationToken);
            if (category.AssetLedgerId is null || category.AccumulatedDepreciationLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", $"Asset/Accumulated Depreciation ledgers are not fully configured for category \"{category.Name}\".");
            }

            // E.g. cost 100000 and accumulated depreciation 70000 give a net book value of 30000;
            // proceeds of 25000 then give gainLoss -5000, a loss.
            var accumulatedDep = await _db.AssetDepreciationEntries.Where(e => e.AssetId == assetId).SumAsync(e => e.DepreciationAmount, cancellationToken);
            var cost = asset.CapitalizedValue ?? 0;
            var nbv = cost - accumulatedDep;
            var gainLoss = request.SaleProceeds - nbv;

            // The disposal ledger is required only when there is a gain or loss to post, so a sale
            // at exactly book value needs none.
            if (gainLoss != 0 && company.AssetDisposalLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Asset Disposal (gain/loss) ledger is configured for this company.");
            }

            // Any positive proceeds need a ledger to debit, which is also what makes the
            // null-forgiving use below hold.
            if (request.SaleProceeds > 0 && request.ReceiptLedgerId is null)
            {
                throw new AccountingException("INVALID_DISPOSAL", "Sale proceeds require a Cash/Bank/Debtor ledger to receive them into.");
            }

            // Debits (accumulated depreciation, proceeds, loss) always equal credits (cost, gain).
            // Loss example: 70000 + 25000 + 5000 = 100000. Gain example with proceeds 40000: 70000
            // + 40000 = 100000 + 10000.
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = category.AccumulatedDepreciationLedgerId.Value, EntryType = BalanceType.Debit, Amount = accumulatedDep, Narration = $"Disposal — {asset.AssetName}" },
                new() { LedgerId = category.AssetLedgerId.Value, EntryType = BalanceType.Credit, Amount = cost, Narration = $"Disposal — {asset.AssetName}" },
            };
            // An asset never depreciated has no accumulated depreciation to clear, and a zero line is refused.
            if (accumulatedDep == 0) entries.RemoveAt(0);
            // With zero proceeds, as in a write-off, no receipt line is added and the whole net
            // book value goes to the loss line.
            if (request.SaleProceeds > 0)
            {
                entries.Add(new VoucherEntryInput { LedgerId = request.ReceiptLedgerId!.Value, EntryType = BalanceType.Debit, Amount = request.SaleProceeds, Narration = $"Disposal proceeds — {asset.AssetName}" });
            }
            // The gain/loss ledger is known to exist here because the check above throws whenever
            // gainLoss is non-zero and the ledger is missing.
            if (gainLoss > 0)
            {
                entries.Add(new VoucherEntryInput { LedgerId = company.AssetDisposalLedgerId!.Value, EntryType = BalanceType.Credit, Amount = gainLoss, Narration = $"Gain on disposal — {asset.AssetName}" });
            }
            else if (gainLoss < 0)
            {
                entries.Add(new VoucherEntryInput { LedgerId = company.AssetDisposalLedgerId!.Value, EntryType = BalanceType.Debit, Amount = Math.Abs(gainLoss), Narration = $"Loss on disposal — {asset.AssetName}" });
            }

            // The disposal type is written lowercase into the narration; the voucher is dated on
            // the disposal date.
            var voucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = asset.CompanyId,
                FinancialYearId = request.FinancialYearId,
                VoucherTypeCode = "JOURNAL",
                VoucherDate = request.DisposalDate,
                Narration = $"Asset Disposal ({request.DisposalType.ToString().ToLowerInvariant()}) — {asset.AssetName} ({asset.AssetCode})",
                Entries = entries,
            }, userId, cancellationToken);
            await _vouchers.PostVoucherAsync(voucher.Id, userId, cancellationToken);

            // Cost, accumulated depreciation, net book value and gain/loss are stored as they were
            // at disposal, so the record does not change if depreciation rows are read differently
            // later.
            _db.AssetDisposals.Add(new AssetDisposal
            {
                AssetId = assetId,
                DisposalDate = request.DisposalDate,
                DisposalType = request.DisposalType,
                SaleProceeds = request.SaleProceeds,
                CostAtDisposal = cost,
                AccumulatedDepreciationAtDisposal = accumulatedDep,
                NetBookValue = nbv,
                GainLoss = gainLoss,
                VoucherId = voucher.Id,
                Reason = request.Reason,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            });
            // Disposed is accepted by none of the status checks in this class, so no further
            // capitalization, depreciation, transfer or disposal can follow.
            asset.Status = FixedAssetStatus.Disposed;
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "fixed_asset", assetId, null,
                new { voucherId = voucher.Id, kind = "disposal", gainLoss }, null, ipAddress, null, asset.CompanyId, cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }

            return new DisposeAssetResult(assetId, voucher.Id, nbv, gainLoss);
        }
        catch
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            throw;
        }
    }

    /// <summary>
    /// Each filter is added only when given, and all of them combine with AND on top of the company
    /// filter.
    /// </summary>
    public async Task<IReadOnlyList<AssetRegisterRowDto>> GetAssetRegisterAsync(long companyId,
        long? categoryId = null, long? branchId = null, FixedAssetStatus? status = null, CancellationToken cancellationToken = default)
    {
        var query = _db.FixedAssets.Where(a => a.CompanyId == companyId);
        if (categoryId.HasValue)
        {
            query = query.Where(a => a.CategoryId == categoryId.Value);
        }
        if (branchId.HasValue)
        {
            query = query.Where(a => a.BranchId == branchId.Value);
        }
        if (status.HasValue)
        {
            query = query.Where(a => a.Status == status.Value);
        }

        // The inner join with categories leaves out any asset whose category row is missing.
        var assets = await query
            .Join(_db.AssetCategories, a => a.CategoryId, c => c.Id, (a, c) => new { a, CategoryName = c.Name })
            .OrderBy(x => x.a.AssetCode)
            .ToListAsync(cancellationToken);
        // Returning early skips the aggregate query when nothing matched.
        if (assets.Count == 0)
        {
            return Array.Empty<AssetRegisterRowDto>();
        }

        var assetIds = assets.Select(x => x.a.Id).ToList();
        // One grouped query totals depreciation for every listed asset at once; assets with no
        // entries are absent from the dictionary.
        var accumulatedDep = await _db.AssetDepreciationEntries
            .Where(e => assetIds.Contains(e.AssetId))
            .GroupBy(e => e.AssetId)
            .Select(g => new { AssetId = g.Key, Total = g.Sum(e => e.DepreciationAmount) })
            .ToDictionaryAsync(x => x.AssetId, x => x.Total, cancellationToken);

        return assets.Select(x =>
        {
            // Missing assets come back as 0, so a never-depreciated asset shows its full
            // capitalized value as net book value.
            var accumulated = accumulatedDep.GetValueOrDefault(x.a.Id);
            var nbv = (x.a.CapitalizedValue ?? 0) - accumulated;
            return new AssetRegisterRowDto(x.a.Id, x.a.AssetCode, x.a.AssetName, x.CategoryName, x.a.PurchaseDate, x.a.Location, x.a.Status,
                x.a.CapitalizedValue, accumulated, nbv);
        }).ToList();
    }

    /// <summary>
    /// Totals depreciation per asset for a company over the entries whose period end falls inside
    /// the optional inclusive date range.
    /// </summary>
    public async Task<IReadOnlyList<DepreciationReportRowDto>> GetDepreciationReportAsync(long companyId,
        DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var query = _db.AssetDepreciationEntries
            .Where(e => _db.FixedAssets.Any(a => a.Id == e.AssetId && a.CompanyId == companyId));
        if (fromDate.HasValue)
        {
            query = query.Where(e => e.PeriodEnd >= fromDate.Value);
        }
        if (toDate.HasValue)
        {
            query = query.Where(e => e.PeriodEnd <= toDate.Value);
        }

        // For example, two entries opening 100000 / closing 95000 and opening 95000 / closing
        // 90250 give one row with opening 100000, total 9750 and closing 90250; the opening comes
        // from the earliest entry in range, not from the capitalized value.
        var rows = await query
            .Join(_db.FixedAssets, e => e.AssetId, a => a.Id, (e, a) => new
            {
                e.AssetId, a.AssetCode, a.AssetName,
                e.OpeningValue, e.DepreciationAmount, e.ClosingValue, e.PeriodEnd,
            })
            .ToListAsync(cancellationToken);

        // Grouped in memory after loading: the first period's opening and the last period's closing.
        return rows.GroupBy(r => new { r.AssetId, r.AssetCode, r.AssetName })
            .Select(g => new DepreciationReportRowDto(g.Key.AssetId, g.Key.AssetCode, g.Key.AssetName,
                g.MinBy(x => x.PeriodEnd)!.OpeningValue, g.Sum(x => x.DepreciationAmount), g.MaxBy(x => x.PeriodEnd)!.ClosingValue))
            .OrderBy(r => r.AssetCode)
            .ToList();
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise the asset with its depreciation entries by period
    /// start, transfers by date and its disposal record, if any.
    /// </summary>
    public async Task<AssetWithHistoryDto?> GetAssetWithHistoryAsync(long assetId, CancellationToken cancellationToken = default)
    {
        var asset = await _db.FixedAssets.FirstOrDefaultAsync(a => a.Id == assetId, cancellationToken);
        if (asset is null)
        {
            return null;
        }

        var assetDto = await ToFixedAssetDtoAsync(asset, cancellationToken);

        var depreciation = await _db.AssetDepreciationEntries
            .Where(e => e.AssetId == assetId)
            .OrderBy(e => e.PeriodStart)
            .Select(e => new AssetDepreciationEntryDto(e.Id, e.PeriodStart, e.PeriodEnd, e.OpeningValue, e.DepreciationAmount, e.ClosingValue, e.VoucherId))
            .ToListAsync(cancellationToken);

        var transfers = await _db.AssetTransfers
            .Where(t => t.AssetId == assetId)
            .OrderBy(t => t.TransferDate)
            .Select(t => new AssetTransferDto(t.Id, t.TransferDate, t.FromBranchId, t.ToBranchId, t.FromLocation, t.ToLocation, t.Reason))
            .ToListAsync(cancellationToken);

        // Disposal sets the asset to Disposed, which blocks a second disposal, so at most one row
        // is expected here.
        var disposal = await _db.AssetDisposals.Where(d => d.AssetId == assetId)
            .Select(d => new AssetDisposalDto(d.Id, d.DisposalDate, d.DisposalType, d.SaleProceeds, d.CostAtDisposal, d.AccumulatedDepreciationAtDisposal, d.NetBookValue, d.GainLoss, d.VoucherId, d.Reason))
            .FirstOrDefaultAsync(cancellationToken);

        // The total is summed from the already-loaded list, so no extra query is needed for the
        // net book value.
        var accumulatedDepreciation = depreciation.Sum(d => d.DepreciationAmount);
        var netBookValue = (asset.CapitalizedValue ?? 0) - accumulatedDepreciation;

        return new AssetWithHistoryDto(assetDto, depreciation, transfers, disposal, netBookValue);
    }

    /// <summary>
    /// Lists the company's assets by code with purchase value rather than capitalized value; as in
    /// the register, assets without a category row are left out by the join.
    /// </summary>
    public async Task<IReadOnlyList<AssetListItemDto>> ListAssetsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _db.FixedAssets
            .Where(a => a.CompanyId == companyId)
            .Join(_db.AssetCategories, a => a.CategoryId, c => c.Id, (a, c) => new { a, CategoryName = c.Name })
            .OrderBy(x => x.a.AssetCode)
            .Select(x => new AssetListItemDto(x.a.Id, x.a.AssetCode, x.a.AssetName, x.CategoryName, x.a.PurchaseDate,
                x.a.PurchaseValue, x.a.DepreciationMethod, x.a.Status))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// FirstAsync throws if the category is missing, while the branch name is null when the asset
    /// has no branch or the branch row is not found.
    /// </summary>
    private async Task<FixedAssetDto> ToFixedAssetDtoAsync(FixedAsset asset, CancellationToken cancellationToken)
    {
        var categoryName = await _db.AssetCategories.Where(c => c.Id == asset.CategoryId).Select(c => c.Name).FirstAsync(cancellationToken);
        var branchName = asset.BranchId.HasValue
            ? await _db.Branches.Where(b => b.Id == asset.BranchId.Value).Select(b => b.Name).FirstOrDefaultAsync(cancellationToken)
            : null;
        return new FixedAssetDto(asset.Id, asset.AssetCode, asset.AssetName, asset.CategoryId, categoryName, asset.PurchaseDate,
            asset.CapitalizationDate, asset.SupplierLedgerId, asset.InvoiceReference, asset.PurchaseValue, asset.GstAmount,
            asset.CapitalizedValue, asset.Location, asset.BranchId, branchName, asset.CostCentreId, asset.UsefulLifeYears,
            asset.DepreciationMethod, asset.DepreciationRate, asset.ResidualValue, asset.Status, asset.CapitalizationVoucherId);
    }
}
