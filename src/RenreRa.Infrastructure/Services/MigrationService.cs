/*
 * Imports CSV data into the accounting database in four calls made in order. StageBatchAsync
 * stores the file and one JSON row per CSV line, keyed by the field names in EntitySpecs.
 * ValidateBatchAsync checks each row against those specs and existing masters, and marks rows that
 * match existing records. CommitBatchAsync then creates ledgers, parties, items or opening
 * invoices, each row in its own transaction, and tags every created record with the batch id.
 * RollbackBatchAsync uses those tags to cancel or deactivate a completed batch, and
 * GetReconciliationAsync compares totals from the source system with this system's trial balance
 * and outstanding lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.Migration;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Entity handlers for data migration — Ledgers, Customers, Suppliers, Items, and Opening
/// Invoices/Purchases. Records committed here are tagged with a <c>migration_batch_id</c>
/// so a batch can be rolled back later; Opening Invoices additionally post real vouchers
/// via the existing <see cref="IVoucherService"/>.
/// </summary>
public sealed class MigrationService : IMigrationService
{
    /// <summary>
    /// Only CommitBatchAsync uses _masters and _vouchers: parties go through the master service and
    /// opening invoices through the voucher service. Rollback also uses _vouchers to cancel
    /// vouchers, and only the reconciliation report uses _outstanding and _accountingReports.
    /// </summary>
    private readonly FinanceDbContext _db;
    private readonly IMasterDataService _masters;
    private readonly IVoucherService _vouchers;
    private readonly IOutstandingService _outstanding;
    private readonly IAccountingReportService _accountingReports;

    public MigrationService(
        FinanceDbContext dbContext,
        IMasterDataService masters,
        IVoucherService vouchers,
        IOutstandingService outstanding,
        IAccountingReportService accountingReports)
    {
        _db = dbContext;
        _masters = masters;
        _vouchers = vouchers;
        _outstanding = outstanding;
        _accountingReports = accountingReports;
    }

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an entity type that has no entry, so
    /// every type the service supports needs an entry in EntitySpecs.
    /// </summary>
    public MigrationEntitySpec GetEntitySpec(MigrationEntityType entityType) => EntitySpecs[entityType];

    /// <summary>
    /// The keys in each spec are this service's own field names, not CSV headers. The request
    /// mapping links each field to a CSV column. Required fields must be mapped at staging and must
    /// be non-empty in every row at validation. Required and Optional together decide which columns
    /// staging keeps: any CSV column not mapped to one of them is dropped.
    /// </summary>
    private static readonly Dictionary<MigrationEntityType, MigrationEntitySpec> EntitySpecs = new()
    {
        [MigrationEntityType.Ledger] = new(
            Required: new[] { "code", "name", "accountGroupName" },
            Optional: new[] { "ledgerType", "gstin", "pan", "state", "stateCode", "city", "address", "pincode", "creditLimit", "creditDays", "openingAmount", "openingType" }),

        [MigrationEntityType.Customer] = new(
            Required: new[] { "code", "name" },
            Optional: new[] { "accountGroupName", "gstin", "pan", "state", "stateCode", "city", "address", "pincode", "creditLimit", "creditDays", "gstRegistrationType", "openingAmount", "openingType" }),

        // Identical column set to Customer, kept as its own entry.
        [MigrationEntityType.Supplier] = new(
            Required: new[] { "code", "name" },
            Optional: new[] { "accountGroupName", "gstin", "pan", "state", "stateCode", "city", "address", "pincode", "creditLimit", "creditDays", "gstRegistrationType", "openingAmount", "openingType" }),

        [MigrationEntityType.Item] = new(
            Required: new[] { "code", "name", "unitName" },
            Optional: new[] { "categoryName", "brandName", "hsnSac", "gstRateName", "purchaseRate", "salesRate", "mrp", "openingQty", "openingRate" }),

        [MigrationEntityType.OpeningInvoice] = new(
            Required: new[] { "customerCode", "invoiceNumber", "invoiceDate", "amount" },
            Optional: new[] { "receivedAmount", "dueDate" }),

        [MigrationEntityType.OpeningPurchase] = new(
            Required: new[] { "supplierCode", "invoiceNumber", "invoiceDate", "amount" },
            Optional: new[] { "receivedAmount", "dueDate" })
    };

    /// <summary>
    /// Only the shape of the value is checked, with upper-case letters only. Values are not
    /// upper-cased before matching, so a lower-case entry fails and is reported as an error.
    /// </summary>
    private static readonly Regex GstinRegex = new("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$", RegexOptions.Compiled);
    /// <summary>
    /// Matches the digit pattern only, so a value that fits the pattern but is not a real calendar
    /// date still passes. The text is parsed as a date only later, by DateOnly.Parse at commit.
    /// </summary>
    private static readonly Regex DateRegex = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

    /// <summary>
    /// Hashes the exact UTF-8 bytes of the CSV text and returns lower-case hex. A one-byte
    /// difference, such as other line endings or a trailing space, gives a different hash, so
    /// duplicate detection catches only byte-identical uploads.
    /// </summary>
    private static string Sha256(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// A missing key and an empty string both come back as null. Staging trims every value, so a
    /// cell that held only spaces also reads as null. Every "is present" check below relies on
    /// this.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> row, string field) =>
        row.TryGetValue(field, out var v) && v.Length > 0 ? v : null;

    // ------------------------------------------------------------------
    // Stage + map: Upload CSV Data → Map Columns
    // ------------------------------------------------------------------

    public async Task<StageBatchResult> StageBatchAsync(StageMigrationBatchRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // GetEntitySpec runs before anything else, so an unsupported entity type fails before any
        // query or write.
        var spec = GetEntitySpec(request.EntityType);
        var fileHash = Sha256(request.CsvText);

        // Guard against staging the same source file twice. Without this, uploading an
        // unchanged file again would silently create a second, fully duplicate batch —
        // inviting double-creation of every party/item on commit.
        var existing = await _db.MigrationBatches.FirstOrDefaultAsync(
            b => b.CompanyId == request.CompanyId && b.EntityType == request.EntityType && b.FileHash == fileHash,
            cancellationToken);
        if (existing is not null)
        {
            throw new AccountingException(
                "DUPLICATE_FILE",
                $"This exact file was already uploaded as migration batch #{existing.Id} (status: {existing.Status.ToString().ToLowerInvariant()}). Re-upload only if you intend a genuinely new file.");
        }

        // Parsed rows are looked up by CSV header name, which is what the values of
        // request.Mapping are expected to hold.
        var parsed = BankStatementCsvParser.Parse(request.CsvText);

        // A required field counts as missing when it has no mapping entry or is mapped to an empty
        // column name. For example, a Ledger mapping without "accountGroupName" is rejected here,
        // before anything is written.
        var missingRequired = spec.Required
            .Where(f => !request.Mapping.TryGetValue(f, out var col) || string.IsNullOrEmpty(col))
            .ToList();
        if (missingRequired.Count > 0)
        {
            throw new AccountingException("INVALID_MIGRATION", $"Column mapping is missing required field(s): {string.Join(", ", missingRequired)}.");
        }

        // The batch and its rows are written in one transaction, so a failure while adding rows
        // leaves no half-staged batch behind. The duplicate-hash check above runs outside this
        // transaction.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        var batch = new MigrationBatch
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            EntityType = request.EntityType,
            SourceSystem = "csv",
            FileHash = fileHash,
            Mapping = JsonSerializer.Serialize(request.Mapping),
            RawData = request.CsvText,
            Status = MigrationBatchStatus.Staged,
            TotalRecords = parsed.Rows.Count,
            CreatedBy = userId
        };
        _db.MigrationBatches.Add(batch);
        // The batch is saved on its own first because each MigrationRow needs the generated
        // batch.Id as its BatchId.
        await _db.SaveChangesAsync(cancellationToken);

        // Row numbers start at 1 and follow the parser's row order. Validation, preview and commit
        // all process rows in RowNo order.
        var rowNo = 1;

        var allFields = spec.Required.Concat(spec.Optional).ToList();
        foreach (var parsedRow in parsed.Rows)
        {
            var filtered = new Dictionary<string, string>();
            foreach (var field in allFields)
            {
                // A field is copied only if it is mapped and the parsed row actually has that
                // column. Unmapped optional fields are left out of the dictionary and Get reads
                // them as null. A mapped column whose cell is empty is stored as an empty string.
                if (request.Mapping.TryGetValue(field, out var col) && !string.IsNullOrEmpty(col) && parsedRow.TryGetValue(col, out var value))
                {
                    filtered[field] = value.Trim();
                }
            }

            _db.MigrationRows.Add(new MigrationRow
            {
                BatchId = batch.Id,
                RowNo = rowNo++,
                RawData = JsonSerializer.Serialize(filtered)
            });
        }

        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return new StageBatchResult(batch.Id, parsed.Rows.Count, parsed.Headers);
    }

    // ------------------------------------------------------------------
    // Validate: master existence checks + match detection
    // ------------------------------------------------------------------

    private async Task<long?> ResolveExistingMatchAsync(long companyId, MigrationEntityType entityType, IReadOnlyDictionary<string, string> row, CancellationToken cancellationToken)
    {
        // Looks for a record that already exists for this row. Validation stores the id as
        // MatchedEntityId, and commit skips matched rows instead of creating a second record.
        switch (entityType)
        {
            case MigrationEntityType.Ledger:
            case MigrationEntityType.Customer:
            case MigrationEntityType.Supplier:
            {
                var code = Get(row, "code");
                var name = Get(row, "name");
                // A ledger counts as a match if either its code or its name equals the row's
                // value. A new code with a name that is already in use is therefore still treated
                // as existing. ValidateBatchAsync calls this only for rows without errors, so code
                // and name are both present here.
                return (await _db.Ledgers.FirstOrDefaultAsync(
                    l => l.CompanyId == companyId && (l.Code == code || l.Name == name), cancellationToken))?.Id;
            }
            case MigrationEntityType.Item:
            {
                var code = Get(row, "code");
                // Items match on code alone. Opening invoices and purchases fall to the default
                // case, so they are always treated as new.
                return (await _db.Items.FirstOrDefaultAsync(i => i.CompanyId == companyId && i.Code == code, cancellationToken))?.Id;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns two lists. An error blocks the row from commit; a warning lets the row through, and
    /// the missing optional master is simply left unset at commit. Checks are not short-circuited,
    /// so one row can collect several errors.
    /// </summary>
    private async Task<(List<FieldMessage> Errors, List<FieldMessage> Warnings)> ValidateRowAsync(long companyId, MigrationEntityType entityType, IReadOnlyDictionary<string, string> row, CancellationToken cancellationToken)
    {
        var errors = new List<FieldMessage>();
        var warnings = new List<FieldMessage>();
        var spec = GetEntitySpec(entityType);

        foreach (var field in spec.Required)
        {
            if (Get(row, field) is null)
            {
                errors.Add(new(field, "Required field is missing."));
            }
        }

        var gstin = Get(row, "gstin");
        if (gstin is not null && !GstinRegex.IsMatch(gstin))
        {
            errors.Add(new("gstin", "Invalid GSTIN format."));
        }

        foreach (var dateField in new[] { "invoiceDate", "dueDate" })
        {
            var value = Get(row, dateField);
            if (value is not null && !DateRegex.IsMatch(value))
            {
                errors.Add(new(dateField, "Invalid date — use YYYY-MM-DD."));
            }
        }

        // decimal.TryParse uses the current culture, so the accepted decimal and group separators
        // depend on the server's culture. Only fields present in the row are checked, so an
        // unmapped or empty numeric field passes.
        foreach (var numericField in new[] { "creditLimit", "creditDays", "openingAmount", "purchaseRate", "salesRate", "mrp", "openingQty", "openingRate", "amount", "receivedAmount" })
        {
            var value = Get(row, numericField);
            if (value is not null && !decimal.TryParse(value, out _))
            {
                errors.Add(new(numericField, "Must be a number."));
            }
        }

        var openingAmount = Get(row, "openingAmount");
        // An opening type is demanded only when the amount parses to more than zero. For example,
        // openingAmount "0" or an unparsable amount needs no type. The commit side,
        // MaybeInsertOpeningBalanceAsync, uses the same "greater than zero" rule, which is why
        // Enum.Parse there can rely on this check.
        if (openingAmount is not null && decimal.TryParse(openingAmount, out var amt) && amt > 0)
        {
            var openingType = Get(row, "openingType")?.ToLowerInvariant();
            if (openingType != "debit" && openingType != "credit")
            {
                errors.Add(new("openingType", "Must be \"debit\" or \"credit\" when an opening amount is given."));
            }
        }

        // Only Ledger rows must name an existing account group. For customers and suppliers the
        // group is optional and is resolved at commit, and a name that is not found simply gives a
        // null group id.
        if (entityType == MigrationEntityType.Ledger)
        {
            var groupName = Get(row, "accountGroupName");
            if (groupName is not null
                && !await _db.AccountGroups.AnyAsync(g => g.CompanyId == companyId && g.Name == groupName, cancellationToken))
            {
                errors.Add(new("accountGroupName", $"Account group \"{groupName}\" not found."));
            }
        }

        if (entityType == MigrationEntityType.Item)
        {
            var unitName = Get(row, "unitName");
            // A unit can match by short name or by full name. The commit step looks it up with the
            // same condition, so a unit accepted here is the one used there.
            if (unitName is not null
                && !await _db.Units.AnyAsync(u => u.CompanyId == companyId && (u.ShortName == unitName || u.Name == unitName), cancellationToken))
            {
                errors.Add(new("unitName", $"Unit \"{unitName}\" not found — map units first (Setup → Units)."));
            }

            // Missing categories and GST rates are only warnings. Brands are not checked at all;
            // at commit any of these that is not found leaves the item's id for it null.
            var categoryName = Get(row, "categoryName");
            if (categoryName is not null
                && !await _db.ItemCategories.AnyAsync(c => c.CompanyId == companyId && c.Name == categoryName, cancellationToken))
            {
                warnings.Add(new("categoryName", $"Category \"{categoryName}\" not found — item will be created uncategorized."));
            }

            var gstRateName = Get(row, "gstRateName");
            if (gstRateName is not null
                && !await _db.GstRates.AnyAsync(r => r.CompanyId == companyId && r.Name == gstRateName, cancellationToken))
            {
                warnings.Add(new("gstRateName", $"GST rate \"{gstRateName}\" not found — item will be created without a GST rate."));
            }
        }

        if (entityType is MigrationEntityType.OpeningInvoice or MigrationEntityType.OpeningPurchase)
        {
            var partyCode = entityType == MigrationEntityType.OpeningInvoice ? Get(row, "customerCode") : Get(row, "supplierCode");
            if (partyCode is not null)
            {
                // The party code is matched against the code on the ledger joined to a customer
                // (or supplier). A ledger with that code that has no customer or supplier row does
                // not count.
                var exists = entityType == MigrationEntityType.OpeningInvoice
                    ? await _db.Customers.Join(_db.Ledgers, c => c.LedgerId, l => l.Id, (c, l) => new { c.CompanyId, l.Code })
                        .AnyAsync(x => x.CompanyId == companyId && x.Code == partyCode, cancellationToken)
                    : await _db.Suppliers.Join(_db.Ledgers, s => s.LedgerId, l => l.Id, (s, l) => new { s.CompanyId, l.Code })
                        .AnyAsync(x => x.CompanyId == companyId && x.Code == partyCode, cancellationToken);
                if (!exists)
                {
                    errors.Add(new(entityType == MigrationEntityType.OpeningInvoice ? "customerCode" : "supplierCode",
                        $"{(entityType == MigrationEntityType.OpeningInvoice ? "Customer" : "Supplier")} \"{partyCode}\" not found — import {(entityType == MigrationEntityType.OpeningInvoice ? "customers" : "suppliers")} first."));
                }
            }

            var amount = Get(row, "amount");
            var received = Get(row, "receivedAmount");
            // Compares only when both values parse. For example, amount 1000 with receivedAmount
            // 1200 is an error, while a missing receivedAmount counts as zero later at commit.
            if (amount is not null && received is not null && decimal.TryParse(amount, out var a) && decimal.TryParse(received, out var r) && r > a)
            {
                errors.Add(new("receivedAmount", "Received cannot exceed the invoice amount."));
            }
        }

        return (errors, warnings);
    }

    /// <summary>
    /// There is no status check here, so a batch in any status can be validated again. Each run
    /// overwrites every row's status, messages and match, and resets the batch to Validated with
    /// fresh counts.
    /// </summary>
    public async Task<ValidateBatchResult> ValidateBatchAsync(long batchId, CancellationToken cancellationToken = default)
    {
        var batch = await _db.MigrationBatches.FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Migration batch not found.");

        var rows = await _db.MigrationRows.Where(r => r.BatchId == batchId).OrderBy(r => r.RowNo).ToListAsync(cancellationToken);

        var successful = 0;
        var failed = 0;
        var warningCount = 0;

        foreach (var row in rows)
        {
            // RawData always holds a serialized Dictionary<string,string> written by
            // StageBatchAsync, which is why the result is taken as non-null.
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(row.RawData)!;
            var (errors, warns) = await ValidateRowAsync(batch.CompanyId, batch.EntityType, data, cancellationToken);
            // Match detection is skipped for rows with errors, so an error row is always marked
            // New and has no MatchedEntityId.
            var matchedId = errors.Count == 0 ? await ResolveExistingMatchAsync(batch.CompanyId, batch.EntityType, data, cancellationToken) : null;

            var status = errors.Count > 0 ? MigrationRowValidationStatus.Error
                : warns.Count > 0 ? MigrationRowValidationStatus.Warning
                : MigrationRowValidationStatus.Valid;

            // Warning rows count as successful and also add to warningCount. For example, 10 rows
            // with 2 errors and 3 warnings give successful 8, failed 2, warnings 3.
            if (status == MigrationRowValidationStatus.Error) failed++;
            else { successful++; if (status == MigrationRowValidationStatus.Warning) warningCount++; }

            row.ValidationStatus = status;
            row.Errors = errors.Count > 0 ? JsonSerializer.Serialize(errors) : null;
            row.Warnings = warns.Count > 0 ? JsonSerializer.Serialize(warns) : null;
            row.MatchStatus = matchedId is not null ? MigrationRowMatchStatus.ExistingMatch : MigrationRowMatchStatus.New;
            row.MatchedEntityId = matchedId;
        }

        batch.Status = MigrationBatchStatus.Validated;
        batch.SuccessfulRecords = successful;
        batch.FailedRecords = failed;
        batch.WarningRecords = warningCount;

        // All row updates and the batch counts are saved together in one SaveChanges after the
        // loop.
        await _db.SaveChangesAsync(cancellationToken);
        return new ValidateBatchResult(rows.Count, successful, failed, warningCount);
    }

    public async Task<BatchPreviewDto?> GetBatchPreviewAsync(long batchId, CancellationToken cancellationToken = default)
    {
        var batch = await _db.MigrationBatches.FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);
        if (batch is null) return null;

        var rows = await _db.MigrationRows.Where(r => r.BatchId == batchId).OrderBy(r => r.RowNo).ToListAsync(cancellationToken);

        // Rows with no stored errors or warnings get empty lists rather than null, so callers can
        // always iterate both.
        var dtos = rows.Select(r => new MigrationRowDto(
            r.Id, r.RowNo,
            JsonSerializer.Deserialize<Dictionary<string, string>>(r.RawData)!,
            r.MatchStatus, r.MatchedEntityId, r.ValidationStatus,
            r.Errors is null ? new List<FieldMessage>() : JsonSerializer.Deserialize<List<FieldMessage>>(r.Errors)!,
            r.Warnings is null ? new List<FieldMessage>() : JsonSerializer.Deserialize<List<FieldMessage>>(r.Warnings)!,
            r.CommittedEntityId, r.CommittedVoucherId)).ToList();

        return new BatchPreviewDto(ToDto(batch), dtos);
    }

    public async Task<IReadOnlyList<MigrationBatchDto>> ListBatchesAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Batches are listed newest first by id, projected straight in the query.
        return await _db.MigrationBatches.Where(b => b.CompanyId == companyId).OrderByDescending(b => b.Id)
            .Select(b => new MigrationBatchDto(b.Id, b.CompanyId, b.FinancialYearId, b.EntityType, b.SourceSystem, b.FileHash, b.Status, b.TotalRecords, b.SuccessfulRecords, b.FailedRecords, b.WarningRecords, b.StartedAt, b.CompletedAt, b.RolledBackAt))
            .ToListAsync(cancellationToken);
    }

    public async Task<MigrationBatchDto?> GetBatchAsync(long batchId, CancellationToken cancellationToken = default)
    {
        var batch = await _db.MigrationBatches.FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken);
        return batch is null ? null : ToDto(batch);
    }

    private static MigrationBatchDto ToDto(MigrationBatch b) => new(b.Id, b.CompanyId, b.FinancialYearId, b.EntityType, b.SourceSystem, b.FileHash, b.Status, b.TotalRecords, b.SuccessfulRecords, b.FailedRecords, b.WarningRecords, b.StartedAt, b.CompletedAt, b.RolledBackAt);

    // ------------------------------------------------------------------
    // Commit
    // ------------------------------------------------------------------

    public async Task<CommitBatchResult> CommitBatchAsync(long batchId, long? userId, bool skipErrorRows, CancellationToken cancellationToken = default)
    {
        var batch = await _db.MigrationBatches.FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Migration batch not found.");

        // A Completed batch is refused even if it has been validated again. This check must stay
        // before the Validated check, which would otherwise report the wrong reason.
        if (batch.Status == MigrationBatchStatus.Completed)
        {
            throw new AccountingException("INVALID_STATE", "This batch was already completed.");
        }

        if (batch.Status != MigrationBatchStatus.Validated)
        {
            throw new AccountingException("INVALID_STATE", "Validate the batch before committing.");
        }

        // FailedRecords comes from the last validation. With skipErrorRows the error rows are
        // simply left out by the row filter below.
        if (batch.FailedRecords > 0 && !skipErrorRows)
        {
            throw new AccountingException("VALIDATION_ERRORS_PRESENT", $"{batch.FailedRecords} row(s) still have validation errors. Fix and re-validate, or explicitly skip error rows.");
        }

        // Only rows that are still uncommitted, new (not matched to an existing record) and Valid
        // or Warning are taken. The CommittedEntityId filter stops a row from being created twice
        // if the batch is committed again.
        var query = _db.MigrationRows.Where(r => r.BatchId == batchId && r.CommittedEntityId == null && r.MatchStatus != MigrationRowMatchStatus.ExistingMatch && (r.ValidationStatus == MigrationRowValidationStatus.Valid || r.ValidationStatus == MigrationRowValidationStatus.Warning));
        var rows = await query.OrderBy(r => r.RowNo).ToListAsync(cancellationToken);

        var committed = 0;
        var failedNow = 0;

        foreach (var row in rows)
        {
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(row.RawData)!;
            // Each row gets its own transaction, so one bad row does not undo rows already
            // committed before it.
            await using var rowTx = await _db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                var (entityId, voucherId) = await CommitRowAsync(batch, userId, data, cancellationToken);
                row.CommittedEntityId = entityId;
                row.CommittedVoucherId = voucherId;
                await _db.SaveChangesAsync(cancellationToken);
                await rowTx.CommitAsync(cancellationToken);
                committed++;
            }
            catch (Exception ex)
            {
                await rowTx.RollbackAsync(cancellationToken);
                // After rolling back, anything the failed row added or changed is still tracked
                // and would be written by the next SaveChanges. Detaching every entity except
                // migration rows and batches drops that work, while keeping the row and batch
                // objects this loop still updates.
                foreach (var entry in _db.ChangeTracker.Entries().Where(e => e.Entity is not MigrationRow && e.Entity is not MigrationBatch).ToList())
                {
                    entry.State = EntityState.Detached;
                }
                row.CommittedEntityId = null;
                row.CommittedVoucherId = null;
                failedNow++;
                // A row that fails at commit is turned into an Error row. Its exception message is
                // stored under the "_commit" field so the preview shows why it failed.
                row.ValidationStatus = MigrationRowValidationStatus.Error;
                row.Errors = JsonSerializer.Serialize(new[] { new FieldMessage("_commit", ex.Message) });
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // These totals count the whole batch, including rows committed by an earlier commit call,
        // while committed and failedNow count this call only.
        var totalCommitted = await _db.MigrationRows.CountAsync(r => r.BatchId == batchId && r.CommittedEntityId != null, cancellationToken);
        var totalRows = await _db.MigrationRows.CountAsync(r => r.BatchId == batchId, cancellationToken);

        // A batch is marked Failed only when this call committed nothing and at least one row
        // failed. For example, 3 failures and 0 successes give Failed, and 3 failures and 1
        // success give Completed. A call with no eligible rows, where both counts are 0, also
        // gives Completed.
        batch.Status = failedNow > 0 && committed == 0 ? MigrationBatchStatus.Failed : MigrationBatchStatus.Completed;
        batch.CompletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);

        return new CommitBatchResult(committed, failedNow, totalCommitted, totalRows);
    }

    /// <summary>
    /// Picks the handler for the batch's entity type. Each handler returns the created record's id
    /// and, for opening invoices only, the main voucher id. An entity type with no handler throws,
    /// and the commit loop records that as a row error.
    /// </summary>
    private Task<(long EntityId, long? VoucherId)> CommitRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, CancellationToken cancellationToken) => batch.EntityType switch
    {
        MigrationEntityType.Ledger => CommitLedgerRowAsync(batch, userId, row, cancellationToken),
        MigrationEntityType.Customer => CommitCustomerRowAsync(batch, userId, row, cancellationToken),
        MigrationEntityType.Supplier => CommitSupplierRowAsync(batch, userId, row, cancellationToken),
        MigrationEntityType.Item => CommitItemRowAsync(batch, userId, row, cancellationToken),
        MigrationEntityType.OpeningInvoice => CommitOpeningInvoiceRowAsync(batch, userId, row, isSales: true, cancellationToken),
        MigrationEntityType.OpeningPurchase => CommitOpeningInvoiceRowAsync(batch, userId, row, isSales: false, cancellationToken),
        _ => throw new InvalidOperationException($"No commit handler for {batch.EntityType}.")
    };

    private async Task<(long EntityId, long? VoucherId)> CommitLedgerRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, CancellationToken cancellationToken)
    {
        var groupName = Get(row, "accountGroupName")!;
        // FirstAsync throws if the group has been removed since validation. The commit loop
        // catches this and records it on the row.
        var group = await _db.AccountGroups.FirstAsync(g => g.CompanyId == batch.CompanyId && g.Name == groupName, cancellationToken);

        // A missing or unknown ledgerType, compared without regard to case, falls back to General
        // instead of failing the row.
        var ledgerType = Enum.TryParse<LedgerType>(Get(row, "ledgerType"), ignoreCase: true, out var lt) ? lt : LedgerType.General;

        var ledger = new Ledger
        {
            CompanyId = batch.CompanyId,
            AccountGroupId = group.Id,
            Code = Get(row, "code")!,
            Name = Get(row, "name")!,
            LedgerType = ledgerType,
            Gstin = Get(row, "gstin"),
            Pan = Get(row, "pan"),
            State = Get(row, "state"),
            StateCode = Get(row, "stateCode"),
            City = Get(row, "city"),
            Address = Get(row, "address"),
            Pincode = Get(row, "pincode"),
            CreditLimit = Get(row, "creditLimit") is { } cl ? decimal.Parse(cl) : null,
            CreditDays = Get(row, "creditDays") is { } cd ? short.Parse(cd) : null,
            MigrationBatchId = batch.Id,
            CreatedBy = userId
        };
        _db.Ledgers.Add(ledger);
        // The ledger is saved first so its generated id exists for the opening-balance row that
        // follows.
        await _db.SaveChangesAsync(cancellationToken);

        await MaybeInsertOpeningBalanceAsync(batch, ledger.Id, row, cancellationToken);

        return (ledger.Id, null);
    }

    private async Task MaybeInsertOpeningBalanceAsync(MigrationBatch batch, long ledgerId, Dictionary<string, string> row, CancellationToken cancellationToken)
    {
        var openingAmount = Get(row, "openingAmount");
        // Nothing is written when the amount is missing, unparsable, zero or negative, which
        // matches the condition under which validation demanded an openingType.
        if (openingAmount is null || !decimal.TryParse(openingAmount, out var amt) || amt <= 0)
        {
            return;
        }

        _db.LedgerOpeningBalances.Add(new LedgerOpeningBalance
        {
            CompanyId = batch.CompanyId,
            FinancialYearId = batch.FinancialYearId,
            LedgerId = ledgerId,
            Amount = amt,
            BalanceType = Enum.Parse<BalanceType>(Get(row, "openingType")!, ignoreCase: true),
            MigrationBatchId = batch.Id
        });
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A null group name gives null without a query, and a name with no matching group also gives
    /// null, so the party is created without an explicit group.
    /// </summary>
    private async Task<long?> ResolveAccountGroupIdAsync(long companyId, string? groupName, CancellationToken cancellationToken) =>
        groupName is null ? null : (await _db.AccountGroups.FirstOrDefaultAsync(g => g.CompanyId == companyId && g.Name == groupName, cancellationToken))?.Id;

    private async Task<(long EntityId, long? VoucherId)> CommitCustomerRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, CancellationToken cancellationToken)
    {
        // Customers are created through the master data service, which creates the customer's
        // ledger and returns its id.
        var result = await _masters.CreateCustomerAsync(batch.CompanyId, new CreatePartyRequest
        {
            Code = Get(row, "code")!,
            Name = Get(row, "name")!,
            AccountGroupId = await ResolveAccountGroupIdAsync(batch.CompanyId, Get(row, "accountGroupName"), cancellationToken),
            Gstin = Get(row, "gstin"),
            Pan = Get(row, "pan"),
            State = Get(row, "state"),
            StateCode = Get(row, "stateCode"),
            City = Get(row, "city"),
            Address = Get(row, "address"),
            Pincode = Get(row, "pincode"),
            CreditLimit = Get(row, "creditLimit") is { } cl ? decimal.Parse(cl) : null,
            CreditDays = Get(row, "creditDays") is { } cd ? short.Parse(cd) : null,
            GstRegistrationType = Enum.TryParse<GstRegistrationType>(Get(row, "gstRegistrationType"), ignoreCase: true, out var grt) ? grt : null
        }, userId, cancellationToken);

        // The service does not receive the batch id, so the ledger is tagged here. Rollback finds
        // migrated ledgers only by MigrationBatchId.
        var ledger = await _db.Ledgers.FirstAsync(l => l.Id == result.LedgerId, cancellationToken);
        ledger.MigrationBatchId = batch.Id;
        await _db.SaveChangesAsync(cancellationToken);

        await MaybeInsertOpeningBalanceAsync(batch, result.LedgerId, row, cancellationToken);
        // The id recorded for the row is the ledger id, not a customer id. Rollback works from
        // ledgers and then finds the customer by its LedgerId.
        return (result.LedgerId, null);
    }

    /// <summary>
    /// Same steps as CommitCustomerRowAsync, but through CreateSupplierAsync. The returned ledger
    /// is tagged and its opening balance added in the same way.
    /// </summary>
    private async Task<(long EntityId, long? VoucherId)> CommitSupplierRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, CancellationToken cancellationToken)
    {
        var result = await _masters.CreateSupplierAsync(batch.CompanyId, new CreatePartyRequest
        {
            Code = Get(row, "code")!,
            Name = Get(row, "name")!,
            AccountGroupId = await ResolveAccountGroupIdAsync(batch.CompanyId, Get(row, "accountGroupName"), cancellationToken),
            Gstin = Get(row, "gstin"),
            Pan = Get(row, "pan"),
            State = Get(row, "state"),
            StateCode = Get(row, "stateCode"),
            City = Get(row, "city"),
            Address = Get(row, "address"),
            Pincode = Get(row, "pincode"),
            CreditLimit = Get(row, "creditLimit") is { } cl ? decimal.Parse(cl) : null,
            CreditDays = Get(row, "creditDays") is { } cd ? short.Parse(cd) : null,
            GstRegistrationType = Enum.TryParse<GstRegistrationType>(Get(row, "gstRegistrationType"), ignoreCase: true, out var grt) ? grt : null
        }, userId, cancellationToken);

        var ledger = await _db.Ledgers.FirstAsync(l => l.Id == result.LedgerId, cancellationToken);
        ledger.MigrationBatchId = batch.Id;
        await _db.SaveChangesAsync(cancellationToken);

        await MaybeInsertOpeningBalanceAsync(batch, result.LedgerId, row, cancellationToken);
        return (result.LedgerId, null);
    }

    private async Task<(long EntityId, long? VoucherId)> CommitItemRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, CancellationToken cancellationToken)
    {
        var unitName = Get(row, "unitName");
        // Uses the same short-name-or-name match as validation. FirstAsync throws if the unit has
        // since disappeared.
        var unit = await _db.Units.FirstAsync(u => u.CompanyId == batch.CompanyId && (u.ShortName == unitName || u.Name == unitName), cancellationToken);
        var category = Get(row, "categoryName") is { } categoryName
            ? await _db.ItemCategories.FirstOrDefaultAsync(c => c.CompanyId == batch.CompanyId && c.Name == categoryName, cancellationToken)
            : null;
        var brand = Get(row, "brandName") is { } brandName
            ? await _db.Brands.FirstOrDefaultAsync(b => b.CompanyId == batch.CompanyId && b.Name == brandName, cancellationToken)
            : null;
        // Category, brand and GST rate are optional, and a name that is not found leaves that id
        // null instead of failing the row.
        var gstRate = Get(row, "gstRateName") is { } gstRateName
            ? await _db.GstRates.FirstOrDefaultAsync(r => r.CompanyId == batch.CompanyId && r.Name == gstRateName, cancellationToken)
            : null;

        var item = new Item
        {
            CompanyId = batch.CompanyId,
            Code = Get(row, "code")!,
            Name = Get(row, "name")!,
            CategoryId = category?.Id,
            BrandId = brand?.Id,
            UnitId = unit.Id,
            HsnSac = Get(row, "hsnSac"),
            GstRateId = gstRate?.Id,
            PurchaseRate = Get(row, "purchaseRate") is { } pr ? decimal.Parse(pr) : null,
            SalesRate = Get(row, "salesRate") is { } sr ? decimal.Parse(sr) : null,
            Mrp = Get(row, "mrp") is { } m ? decimal.Parse(m) : null,
            OpeningQty = ParseAmount(row, "openingQty"),
            OpeningRate = ParseAmount(row, "openingRate"),
            MigrationBatchId = batch.Id,
            CreatedBy = userId
        };
        _db.Items.Add(item);
        await _db.SaveChangesAsync(cancellationToken);

        return (item.Id, null);
    }

    private async Task<(long EntityId, long? VoucherId)> CommitOpeningInvoiceRowAsync(MigrationBatch batch, long? userId, Dictionary<string, string> row, bool isSales, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.FirstAsync(c => c.Id == batch.CompanyId, cancellationToken);
        // Every opening voucher is balanced against the company's configured Migration Opening
        // Balance ledger. Without it each row fails with MISSING_LEDGER_CONFIG, and the commit
        // loop records that on the row.
        var offsetLedgerId = company.MigrationOpeningBalanceLedgerId ?? throw new AccountingException("MISSING_LEDGER_CONFIG", "No Migration Opening Balance ledger is configured for this company.");

        var partyCode = isSales ? Get(row, "customerCode")! : Get(row, "supplierCode")!;
        // Resolves the party's ledger id with the same customer/supplier-to-ledger join that
        // validation used to check the code exists.
        var partyLedgerId = isSales
            ? await _db.Customers.Join(_db.Ledgers, c => c.LedgerId, l => l.Id, (c, l) => new { c.CompanyId, l.Code, l.Id })
                .Where(x => x.CompanyId == batch.CompanyId && x.Code == partyCode)
                .Select(x => x.Id).FirstAsync(cancellationToken)
            : await _db.Suppliers.Join(_db.Ledgers, s => s.LedgerId, l => l.Id, (s, l) => new { s.CompanyId, l.Code, l.Id })
                .Where(x => x.CompanyId == batch.CompanyId && x.Code == partyCode)
                .Select(x => x.Id).FirstAsync(cancellationToken);

        var amount = ParseAmount(row, "amount");
        // A missing received amount becomes 0, so no receipt or payment voucher is created for
        // that row.
        var received = ParseAmount(row, "receivedAmount");
        var invoiceDate = DateOnly.Parse(Get(row, "invoiceDate")!);
        var invoiceNumber = Get(row, "invoiceNumber")!;
        var now = DateTime.UtcNow;

        long invoiceId;
        if (isSales)
        {
            // The invoice header is written directly with status Posted. Subtotal, taxable and
            // grand total all equal the single amount, and there are no line items.
            var invoice = new SalesInvoice
            {
                CompanyId = batch.CompanyId,
                FinancialYearId = batch.FinancialYearId,
                InvoiceDate = invoiceDate,
                CustomerLedgerId = partyLedgerId,
                Status = VoucherStatus.Posted,
                Subtotal = amount,
                TaxableTotal = amount,
                GrandTotal = amount,
                AmountReceived = received,
                InvoiceNumber = invoiceNumber,
                Narration = "Migrated opening balance",
                MigrationBatchId = batch.Id,
                CreatedBy = userId,
                PostedBy = userId,
                PostedAt = now
            };
            _db.SalesInvoices.Add(invoice);
            await _db.SaveChangesAsync(cancellationToken);
            invoiceId = invoice.Id;
        }
        else
        {
            var invoice = new PurchaseInvoice
            {
                CompanyId = batch.CompanyId,
                FinancialYearId = batch.FinancialYearId,
                InvoiceDate = invoiceDate,
                SupplierLedgerId = partyLedgerId,
                Status = VoucherStatus.Posted,
                Subtotal = amount,
                TaxableTotal = amount,
                GrandTotal = amount,
                AmountPaid = received,
                InvoiceNumber = invoiceNumber,
                Narration = "Migrated opening balance",
                MigrationBatchId = batch.Id,
                CreatedBy = userId,
                PostedBy = userId,
                PostedAt = now
            };
            _db.PurchaseInvoices.Add(invoice);
            await _db.SaveChangesAsync(cancellationToken);
            invoiceId = invoice.Id;
        }

        // The voucher moves the balance between the party and the offset ledger. For a sale of
        // 1000 the customer is debited 1000 and the offset ledger credited 1000. For a purchase
        // the sides are swapped, so the supplier is credited.
        var voucherRequest = new CreateVoucherRequest
        {
            CompanyId = batch.CompanyId,
            FinancialYearId = batch.FinancialYearId,
            VoucherTypeCode = isSales ? "SALES" : "PURCHASE",
            VoucherDate = invoiceDate,
            Narration = $"Migrated opening balance — {invoiceNumber}",
            ReferenceNumber = invoiceNumber,
            Entries = isSales
                ? new List<VoucherEntryInput>
                {
                    new() { LedgerId = partyLedgerId, EntryType = BalanceType.Debit, Amount = amount },
                    new() { LedgerId = offsetLedgerId, EntryType = BalanceType.Credit, Amount = amount }
                }
                : new List<VoucherEntryInput>
                {
                    new() { LedgerId = offsetLedgerId, EntryType = BalanceType.Debit, Amount = amount },
                    new() { LedgerId = partyLedgerId, EntryType = BalanceType.Credit, Amount = amount }
                }
        };
        // userId!.Value throws when no user id was supplied. The commit loop catches this and the
        // row fails, so opening invoices need a user.
        var created = await _vouchers.CreateVoucherAsync(voucherRequest, userId!.Value, cancellationToken);
        await _vouchers.PostVoucherAsync(created.Id, userId.Value, cancellationToken);

        long? receiptVoucherId = null;
        // The settlement voucher reverses the party side for the amount already settled. For
        // example, amount 1000 and received 400 leave the customer with a net debit of 600 and the
        // offset ledger with a net credit of 600.
        if (received > 0)
        {
            var receiptRequest = new CreateVoucherRequest
            {
                CompanyId = batch.CompanyId,
                FinancialYearId = batch.FinancialYearId,
                VoucherTypeCode = isSales ? "RECEIPT" : "PAYMENT",
                VoucherDate = invoiceDate,
                Narration = $"Migrated opening balance receipt/payment — {invoiceNumber}",
                ReferenceNumber = invoiceNumber,
                Entries = isSales
                    ? new List<VoucherEntryInput>
                    {
                        new() { LedgerId = offsetLedgerId, EntryType = BalanceType.Debit, Amount = received },
                        new() { LedgerId = partyLedgerId, EntryType = BalanceType.Credit, Amount = received }
                    }
                    : new List<VoucherEntryInput>
                    {
                        new() { LedgerId = partyLedgerId, EntryType = BalanceType.Debit, Amount = received },
                        new() { LedgerId = offsetLedgerId, EntryType = BalanceType.Credit, Amount = received }
                    }
            };
            var receipt = await _vouchers.CreateVoucherAsync(receiptRequest, userId.Value, cancellationToken);
            await _vouchers.PostVoucherAsync(receipt.Id, userId.Value, cancellationToken);
            receiptVoucherId = receipt.Id;
        }

        // Both vouchers are linked here. Rollback cancels the invoice through these ids.
        if (isSales)
        {
            // The invoice is loaded again and updated once both voucher ids exist.
            // RollbackBatchAsync reads VoucherId and the receipt or payment voucher id from it.
            var inv = await _db.SalesInvoices.FirstAsync(i => i.Id == invoiceId, cancellationToken);
            inv.VoucherId = created.Id;
            inv.ReceiptVoucherId = receiptVoucherId;
        }
        else
        {
            var inv = await _db.PurchaseInvoices.FirstAsync(i => i.Id == invoiceId, cancellationToken);
            inv.VoucherId = created.Id;
            inv.PaymentVoucherId = receiptVoucherId;
        }
        await _db.SaveChangesAsync(cancellationToken);

        // The row records the invoice id and the main voucher id. The receipt or payment voucher
        // id is kept only on the invoice.
        return (invoiceId, created.Id);
    }

    // ------------------------------------------------------------------
    // Rollback
    // ------------------------------------------------------------------

    public async Task RollbackBatchAsync(long batchId, long? userId, CancellationToken cancellationToken = default)
    {
        var batch = await _db.MigrationBatches.FirstOrDefaultAsync(b => b.Id == batchId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Migration batch not found.");

        // Only Completed batches can be rolled back; Failed, Staged, Validated and RolledBack
        // batches are refused.
        if (batch.Status != MigrationBatchStatus.Completed)
        {
            throw new AccountingException("INVALID_STATE", "Only a completed batch can be rolled back.");
        }

        // The whole rollback runs in one transaction, and any exception rolls it back and is
        // rethrown to the caller.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            if (batch.EntityType is MigrationEntityType.OpeningInvoice or MigrationEntityType.OpeningPurchase)
            {
                if (batch.EntityType == MigrationEntityType.OpeningInvoice)
                {
                    // Only invoices that are still Posted are cancelled. For each one the receipt
                    // voucher is cancelled before the main voucher, and the invoice is then marked
                    // Cancelled.
                    var salesInvoices = await _db.SalesInvoices.Where(i => i.MigrationBatchId == batchId && i.Status == VoucherStatus.Posted).ToListAsync(cancellationToken);
                    foreach (var inv in salesInvoices)
                    {
                        if (inv.ReceiptVoucherId is { } receiptVoucherId)
                            await _vouchers.CancelVoucherAsync(receiptVoucherId, userId!.Value, "Migration batch rolled back", cancellationToken);
                        // userId!.Value throws when no user id is given, which aborts the rollback
                        // through the catch below.
                        await _vouchers.CancelVoucherAsync(inv.VoucherId!.Value, userId!.Value, "Migration batch rolled back", cancellationToken);
                        inv.Status = VoucherStatus.Cancelled;
                        inv.CancelledBy = userId;
                        inv.CancelledAt = DateTime.UtcNow;
                        inv.CancelReason = "Migration rollback";
                    }
                }
                else
                {
                    // Same steps as the sales branch, using the payment voucher id for purchases.
                    var purchaseInvoices = await _db.PurchaseInvoices.Where(i => i.MigrationBatchId == batchId && i.Status == VoucherStatus.Posted).ToListAsync(cancellationToken);
                    foreach (var inv in purchaseInvoices)
                    {
                        if (inv.PaymentVoucherId is { } paymentVoucherId)
                            await _vouchers.CancelVoucherAsync(paymentVoucherId, userId!.Value, "Migration batch rolled back", cancellationToken);
                        await _vouchers.CancelVoucherAsync(inv.VoucherId!.Value, userId!.Value, "Migration batch rolled back", cancellationToken);
                        inv.Status = VoucherStatus.Cancelled;
                        inv.CancelledBy = userId;
                        inv.CancelledAt = DateTime.UtcNow;
                        inv.CancelReason = "Migration rollback";
                    }
                }
            }
            else
            {
                // Opening balances were created only for ledgers carrying this batch id. For an
                // Item batch this list is empty.
                var ledgerIds = await _db.Ledgers.Where(l => l.MigrationBatchId == batchId).Select(l => l.Id).ToListAsync(cancellationToken);
                foreach (var ledgerId in ledgerIds)
                {
                    // All ledgers are checked before any is changed, so a refusal leaves the batch
                    // untouched. Any posted voucher entry against a migrated ledger blocks the
                    // rollback.
                    var hasRealPostings = await _db.VoucherEntries.AnyAsync(e => e.LedgerId == ledgerId && e.Status == VoucherStatus.Posted, cancellationToken);
                    if (hasRealPostings)
                    {
                        // Real activity after import means this isn't this batch's data anymore —
                        // leave it alone rather than silently destroy normal operations.
                        throw new AccountingException("CANNOT_ROLLBACK", $"Ledger #{ledgerId} has posted transactions since import — rollback refused to avoid destroying real activity.");
                    }
                }

                foreach (var ledgerId in ledgerIds)
                {
                    // Opening balances added by this batch are deleted, while the ledger, customer
                    // and supplier rows are only deactivated, not removed.
                    var lobRows = await _db.LedgerOpeningBalances.Where(o => o.LedgerId == ledgerId && o.MigrationBatchId == batchId).ToListAsync(cancellationToken);
                    _db.LedgerOpeningBalances.RemoveRange(lobRows);

                    (await _db.Ledgers.FirstAsync(l => l.Id == ledgerId, cancellationToken)).IsActive = false;
                    var customer = await _db.Customers.FirstOrDefaultAsync(c => c.LedgerId == ledgerId, cancellationToken);
                    if (customer is not null) customer.IsActive = false;
                    var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.LedgerId == ledgerId, cancellationToken);
                    if (supplier is not null) supplier.IsActive = false;
                }

                // Runs for every non-invoice batch; for Ledger, Customer and Supplier batches no
                // item carries their batch id, so the list is empty.
                var newItems = await _db.Items.Where(i => i.MigrationBatchId == batchId).ToListAsync(cancellationToken);
                foreach (var item in newItems)
                {
                    item.IsActive = false;
                }
            }

            batch.Status = MigrationBatchStatus.RolledBack;
            batch.RolledBackAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    // ------------------------------------------------------------------
    // Reconciliation
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<ReconciliationRowDto>> GetReconciliationAsync(long companyId, long financialYearId, SourceTotals sourceTotals, CancellationToken cancellationToken = default)
    {
        // The trial balance is taken as of today's UTC date for the given financial year.
        var tb = await _accountingReports.GetTrialBalanceAsync(companyId, financialYearId, DateOnly.FromDateTime(DateTime.UtcNow), cancellationToken);

        var receivables = await _outstanding.ListCustomerOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        var payables = await _outstanding.ListSupplierOutstandingAsync(companyId, financialYearId, cancellationToken: cancellationToken);
        // Receivables and payables are the sums of each party's Outstanding value from the
        // outstanding service.
        var receivablesBalance = receivables.Sum(r => r.Outstanding);
        var payablesBalance = payables.Sum(p => p.Outstanding);

        var rows = new[]
        {
            ("Trial Balance (Debit)", sourceTotals.TrialBalanceDebit, tb.Totals.ClosingDebit),
            ("Trial Balance (Credit)", sourceTotals.TrialBalanceCredit, tb.Totals.ClosingCredit),
            ("Receivables", sourceTotals.Receivables, receivablesBalance),
            ("Payables", sourceTotals.Payables, payablesBalance)
        };

        // Each tuple holds label, source total and system total. The difference is system minus
        // source. For example, a source total of 50000 and a system total of 49800 give -200. When
        // no source total was given, the difference is null.
        return rows.Select(r => new ReconciliationRowDto(r.Item1, r.Item2, r.Item3, r.Item2 is null ? null : r.Item3 - r.Item2.Value)).ToList();
    }

    /// <summary>
    /// A missing, empty or unparsable value becomes 0 rather than an error. Validation already
    /// rejected unparsable numbers, so 0 normally means the field was absent.
    /// </summary>
    private static decimal ParseAmount(IReadOnlyDictionary<string, string> row, string field)
    {
        var raw = Get(row, field);
        return decimal.TryParse(raw, out var v) ? v : 0m;
    }
}
