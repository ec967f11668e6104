/*
 * Records how far each migration source system is certified, keeping one row per source system in
 * MigrationCertifications and returning those rows as DTOs. Reading the list first seeds fixed
 * "not validated" rows for three proprietary products, so a read can also write. The CSV suite
 * builds a new test company with a financial year, groups, a ledger, voucher types and a unit. It
 * pushes six small CSV batches through the migration service's stage, validate and commit steps,
 * then compares the trial balance and outstanding figures with the known sample totals. The
 * outcome is written to both the generic CSV row and the Excel CSV row, while a failed run
 * rewrites only the generic CSV row before rethrowing.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Migration;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class MigrationCertificationService : IMigrationCertificationService
{
    /// <summary>
    /// Shared by the upsert, the seeding check, the listing and every test-company insert; each of
    /// those steps calls SaveChangesAsync itself.
    /// </summary>
    private readonly FinanceDbContext _dbContext;
    /// <summary>
    /// Stages, validates and commits each sample CSV batch for the test company.
    /// </summary>
    private readonly IMigrationService _migration;
    /// <summary>
    /// Supplies the trial balance whose Balanced flag becomes the first reconciliation check.
    /// </summary>
    private readonly IAccountingReportService _accountingReports;
    /// <summary>
    /// Supplies per-invoice outstanding rows, which are searched by invoice number for the two
    /// sample invoices.
    /// </summary>
    private readonly IOutstandingService _outstanding;

    // These products are not offered as tested import sources in this build — there is no real export
    // to validate against, so a generic schema inspector / ODBC connector was deliberately NOT built
    // (reading an unverified proprietary schema risks silently corrupting real accounting data on import).
    private static readonly (MigrationCertificationSourceSystem System, string ProductName)[] NotValidatedProducts =
    {
        (MigrationCertificationSourceSystem.Tally, "Tally"),
        (MigrationCertificationSourceSystem.Busy, "BUSY"),
        (MigrationCertificationSourceSystem.Marg, "Marg"),
    };

    public MigrationCertificationService(
        FinanceDbContext dbContext,
        IMigrationService migration,
        IAccountingReportService accountingReports,
        IOutstandingService outstanding)
    {
        _dbContext = dbContext;
        _migration = migration;
        _accountingReports = accountingReports;
        _outstanding = outstanding;
    }

    /// <summary>
    /// Keeps one row per source system: it looks the row up by SourceSystem, adds a new one if none
    /// exists, then overwrites every stored field and saves. List arguments are stored as JSON
    /// text, and a null list becomes a null column that ToDto reads back as null. Passing null
    /// therefore clears earlier results rather than keeping them.
    /// </summary>
    private async Task UpsertCertificationAsync(
        MigrationCertificationSourceSystem system,
        MigrationSupportLevel supportLevel,
        MigrationCertificationStatus status,
        string? testDatasetDescription,
        IReadOnlyList<ReconciliationCheckDto>? reconciliationResult,
        int? durationMs,
        int errorsCount,
        int warningsCount,
        IReadOnlyList<KnownLimitationDto>? knownLimitations,
        string dataLossAssessment,
        DateTime? testedAt,
        long? testedBy,
        CancellationToken cancellationToken)
    {
        var entity = await _dbContext.MigrationCertifications
            .FirstOrDefaultAsync(c => c.SourceSystem == system, cancellationToken);
        if (entity is null)
        {
            entity = new MigrationCertification { SourceSystem = system };
            _dbContext.MigrationCertifications.Add(entity);
        }

        entity.SupportLevel = supportLevel;
        entity.CertificationStatus = status;
        entity.TestDatasetDescription = testDatasetDescription;
        entity.ReconciliationResult = reconciliationResult is null ? null : JsonSerializer.Serialize(reconciliationResult);
        entity.MigrationDurationMs = durationMs;
        entity.ErrorsCount = errorsCount;
        entity.WarningsCount = warningsCount;
        entity.KnownLimitations = knownLimitations is null ? null : JsonSerializer.Serialize(knownLimitations);
        entity.DataLossAssessment = dataLossAssessment;
        entity.TestedAt = testedAt;
        entity.TestedBy = testedBy;

        // Saving here also flushes any other tracked changes still pending on the shared context.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Seeds the static "Not Validated" reports for the proprietary-format products on first read.</summary>
    private async Task EnsureStaticReportsAsync(CancellationToken cancellationToken)
    {
        // Each product is checked on its own, and only missing rows are inserted, so this method
        // never overwrites a stored row for that product. The upsert then repeats the lookup and
        // saves once for each inserted product.
        foreach (var (system, productName) in NotValidatedProducts)
        {
            if (await _dbContext.MigrationCertifications.AnyAsync(c => c.SourceSystem == system, cancellationToken))
            {
                continue;
            }

            // The fixed texts record NotValidated support with RequiresReview status, zero counts
            // and no test time or user; only the product name differs between the three rows.
            await UpsertCertificationAsync(
                system,
                supportLevel: MigrationSupportLevel.NotValidated,
                status: MigrationCertificationStatus.RequiresReview,
                testDatasetDescription: $"No real {productName} export sample (licensed instance, XML/ODBC export, or vendor-provided test data) exists in this environment.",
                reconciliationResult: null,
                durationMs: null,
                errorsCount: 0,
                warningsCount: 0,
                knownLimitations: new[]
                {
                    new KnownLimitationDto(
                        $"All {productName}-native structures (masters, groups, vouchers, GST, inventory, batches)",
                        $"No real {productName} export has been obtained and tested. Building a parser against an unverified, proprietary format risks silently corrupting real accounting data on import — this is exactly the \"do not claim compatibility without evidence\" failure mode the spec warns against.",
                        $"Use {productName}'s own generic CSV/Excel export for masters and opening balances, then import through the tested CSV pipeline.",
                        "Unknown — not assessable without a real sample to test against.",
                        $"Export {productName} masters/vouchers to CSV, map columns on the CSV import screen, and validate/reconcile exactly as shown in the CSV report below."),
                },
                dataLossAssessment: $"Not assessable — no real {productName} export has been tested. Do not use this system for a production {productName} migration without first validating against an actual customer export.",
                testedAt: null,
                testedBy: null,
                cancellationToken: cancellationToken);
        }
    }

    public async Task<IReadOnlyList<MigrationCertificationDto>> GetAllCertificationsAsync(CancellationToken cancellationToken = default)
    {
        // Seeding runs before the query so the three not-validated rows are present in the result
        // even on a fresh database.
        await EnsureStaticReportsAsync(cancellationToken);

        var entities = await _dbContext.MigrationCertifications.ToListAsync(cancellationToken);
        // Gives each source system a fixed display rank. Any system missing from this map gets 99
        // and sorts after the five listed ones. Sorting happens in memory after ToListAsync, so
        // the dictionary is never translated into a database query.
        var order = new Dictionary<MigrationCertificationSourceSystem, int>
        {
            [MigrationCertificationSourceSystem.GenericCsv] = 0,
            [MigrationCertificationSourceSystem.ExcelCsv] = 1,
            [MigrationCertificationSourceSystem.Tally] = 2,
            [MigrationCertificationSourceSystem.Busy] = 3,
            [MigrationCertificationSourceSystem.Marg] = 4,
        };

        // OrderBy is a stable sort, so rows that share rank 99 keep the order in which the query
        // returned them.
        return entities
            .OrderBy(r => order.GetValueOrDefault(r.SourceSystem, 99))
            .Select(ToDto)
            .ToList();
    }

    /// <summary>
    /// Reverses the upsert's JSON storage: null columns come back as null lists, and stored text is
    /// deserialized into lists of the same DTO types. TestedBy is not copied into the DTO.
    /// </summary>
    private static MigrationCertificationDto ToDto(MigrationCertification c) => new(
        c.Id,
        c.SourceSystem,
        c.SupportLevel,
        c.CertificationStatus,
        c.TestDatasetDescription,
        c.ReconciliationResult is null ? null : JsonSerializer.Deserialize<List<ReconciliationCheckDto>>(c.ReconciliationResult),
        c.MigrationDurationMs,
        c.ErrorsCount,
        c.WarningsCount,
        c.KnownLimitations is null ? null : JsonSerializer.Deserialize<List<KnownLimitationDto>>(c.KnownLimitations),
        c.DataLossAssessment,
        c.TestedAt);

    /// <summary>
    /// Runs a real staging -&gt; validation -&gt; commit -&gt; reconciliation cycle against a dedicated,
    /// self-contained test company, and records the result. Never touches any of the customer's
    /// real companies or import history.
    /// </summary>
    public async Task<RunCsvValidationResult> RunCsvValidationSuiteAsync(long? userId, CancellationToken cancellationToken = default)
    {
        // Started before any work, so the recorded duration covers setup, all six batches and the
        // reconciliation. It is stopped before the reports are written, so both reports carry the
        // same duration.
        var stopwatch = Stopwatch.StartNew();
        // Summed across every batch by the local function below, which captures these variables.
        // The catch block also reads them, so a failed run reports the counts reached so far.
        int errorsCount = 0, warningsCount = 0;

        try
        {
            // --- 1. Dedicated test company + opening accounting structure ---
            var testRunId = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ");
            // A new company per run keeps the test ledgers, invoices and outstanding figures apart
            // from the data of every other company.
            var company = new Company
            {
                Name = $"Migration Certification Test ({testRunId})",
                State = "Odisha",
                StateCode = "21",
                CreatedBy = userId,
            };
            _dbContext.Companies.Add(company);
            // Saved before the financial year is built so that the generated company.Id exists for
            // CompanyId. The later saves follow the same pattern to obtain fy.Id, capitalGroup.Id
            // and suspenseLedger.Id before they are referenced.
            await _dbContext.SaveChangesAsync(cancellationToken);

            var fy = new FinancialYear
            {
                CompanyId = company.Id,
                Code = "2025-26",
                StartDate = new DateOnly(2025, 4, 1),
                EndDate = new DateOnly(2026, 3, 31),
            };
            _dbContext.FinancialYears.Add(fy);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Group names must match the Group column in the ledger CSV below, e.g. "Cert Current
            // Assets" for Cert Cash and "Cert Capital" for the capital ledger.
            var capitalGroup = new AccountGroup { CompanyId = company.Id, Name = "Cert Capital", Nature = AccountNature.Equity };
            _dbContext.AccountGroups.AddRange(
                capitalGroup,
                new AccountGroup { CompanyId = company.Id, Name = "Cert Current Assets", Nature = AccountNature.Asset },
                new AccountGroup { CompanyId = company.Id, Name = "Sundry Debtors", Nature = AccountNature.Asset },
                new AccountGroup { CompanyId = company.Id, Name = "Sundry Creditors", Nature = AccountNature.Liability });
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Placed under the capital group and then recorded as the company's migration
            // opening-balance ledger.
            var suspenseLedger = new Ledger
            {
                CompanyId = company.Id,
                AccountGroupId = capitalGroup.Id,
                Code = "CERT-OB",
                Name = "Cert Opening Balance",
                LedgerType = LedgerType.General,
            };
            _dbContext.Ledgers.Add(suspenseLedger);
            await _dbContext.SaveChangesAsync(cancellationToken);
            // Set only after the ledger save, because the ledger Id is needed first. The change is
            // persisted by the save that follows the voucher types and unit.
            company.MigrationOpeningBalanceLedgerId = suspenseLedger.Id;

            // Prefix takes the first three characters of each code, e.g. SALES -> SAL, PURCHASE ->
            // PUR, RECEIPT -> REC, PAYMENT -> PAY.
            _dbContext.VoucherTypes.AddRange(new[] { "SALES", "PURCHASE", "RECEIPT", "PAYMENT" }
                .Select(t => new RenreRa.Domain.Entities.VoucherType { CompanyId = company.Id, Code = t, Name = t, Prefix = t[..3] }));
            // ShortName PCS is the value the item CSV puts in its Unit column.
            _dbContext.Units.Add(new Unit { CompanyId = company.Id, Name = "Pieces", ShortName = "PCS" });
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Runs one batch through stage, validate and commit. Commit happens only when
            // validation reports zero failed rows; warnings are counted but never block it. After
            // a batch with failures the suite moves on to the next batch, and those failures raise
            // errorsCount, which forces RequiresReview.
            async Task CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType entityType,
                string csvText,
                Dictionary<string, string> mapping)
            {
                // Mapping keys name the import fields and values name the CSV header columns, e.g.
                // openingAmount -> Amount.
                var staged = await _migration.StageBatchAsync(new StageMigrationBatchRequest
                {
                    CompanyId = company.Id,
                    FinancialYearId = fy.Id,
                    EntityType = entityType,
                    CsvText = csvText,
                    Mapping = mapping,
                }, userId, cancellationToken);

                var vr = await _migration.ValidateBatchAsync(staged.BatchId, cancellationToken);
                errorsCount += vr.Failed;
                warningsCount += vr.WarningCount;
                if (vr.Failed == 0)
                {
                    await _migration.CommitBatchAsync(staged.BatchId, userId, false, cancellationToken);
                }
            }

            // --- 2. Opening balances + masters, all through the real staging/validation/commit path ---
            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.Ledger,
                "Name,Code,Group,Amount,Type\nCert Cash,CERT-CASH,Cert Current Assets,50000,debit\nCert Capital,CERT-CAP,Cert Capital,50000,credit\n",
                new Dictionary<string, string> { ["name"] = "Name", ["code"] = "Code", ["accountGroupName"] = "Group", ["openingAmount"] = "Amount", ["openingType"] = "Type" });

            // Customers and suppliers are committed before the opening invoices, whose Customer
            // and Supplier columns refer to these codes (CERT-CUST1, CERT-SUPP1).
            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.Customer,
                "Name,Code\nCert Customer One,CERT-CUST1\n",
                new Dictionary<string, string> { ["name"] = "Name", ["code"] = "Code" });

            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.Supplier,
                "Name,Code\nCert Supplier One,CERT-SUPP1\n",
                new Dictionary<string, string> { ["name"] = "Name", ["code"] = "Code" });

            // The Unit column value PCS refers to the unit created above.
            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.Item,
                "Code,Name,Unit\nCERT-ITEM1,Cert Widget,PCS\n",
                new Dictionary<string, string> { ["code"] = "Code", ["name"] = "Name", ["unitName"] = "Unit" });

            // A sample sale of 50000 with 20000 received, which the reconciliation expects to
            // leave 30000 outstanding.
            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.OpeningInvoice,
                "Customer,Invoice,Date,Amount,Received\nCERT-CUST1,CERT-INV-001,2025-04-05,50000,20000\n",
                new Dictionary<string, string> { ["customerCode"] = "Customer", ["invoiceNumber"] = "Invoice", ["invoiceDate"] = "Date", ["amount"] = "Amount", ["receivedAmount"] = "Received" });

            // A purchase of 30000 with 10000 paid. The Paid column is mapped to the receivedAmount
            // field, and 20000 should remain outstanding.
            await CommitSampleBatchAsync(
                RenreRa.Domain.Enums.MigrationEntityType.OpeningPurchase,
                "Supplier,Invoice,Date,Amount,Paid\nCERT-SUPP1,CERT-BILL-001,2025-04-06,30000,10000\n",
                new Dictionary<string, string> { ["supplierCode"] = "Supplier", ["invoiceNumber"] = "Invoice", ["invoiceDate"] = "Date", ["amount"] = "Amount", ["receivedAmount"] = "Paid" });

            // --- 3. Reconciliation: independent trial balance + outstanding figures vs expected totals ---
            var trialBalance = await _accountingReports.GetTrialBalanceAsync(
                company.Id, fy.Id, DateOnly.FromDateTime(DateTime.UtcNow), cancellationToken);

            // Both lists are searched by invoice number. A missing row gives a null actual value
            // and an unmatched check.
            var customerOutstanding = await _outstanding.ListCustomerOutstandingAsync(
                company.Id, fy.Id, null, true, null, cancellationToken);
            var supplierOutstanding = await _outstanding.ListSupplierOutstandingAsync(
                company.Id, fy.Id, null, true, null, cancellationToken);
            var customerInvoice = customerOutstanding.FirstOrDefault(r => r.InvoiceNumber == "CERT-INV-001");
            var supplierInvoice = supplierOutstanding.FirstOrDefault(r => r.InvoiceNumber == "CERT-BILL-001");

            // Each check holds a name, the expected text, the actual text and a matched flag. The
            // flags are computed from the values directly, not by comparing the two strings.
            // Expected amounts use F2 formatting, e.g. 50000 - 20000 becomes 30000.00.
            var reconciliation = new List<ReconciliationCheckDto>
            {
                new("Trial Balance Balanced", "true", trialBalance.Balanced.ToString(), trialBalance.Balanced),
                new("Customer Outstanding (CERT-INV-001)", (50000m - 20000m).ToString("F2"), customerInvoice is not null ? customerInvoice.Outstanding.ToString("F2") : null, customerInvoice is not null && customerInvoice.Outstanding == 30000m),
                new("Supplier Outstanding (CERT-BILL-001)", (30000m - 10000m).ToString("F2"), supplierInvoice is not null ? supplierInvoice.Outstanding.ToString("F2") : null, supplierInvoice is not null && supplierInvoice.Outstanding == 20000m),
            };

            var allMatched = reconciliation.All(r => r.Matched);
            stopwatch.Stop();
            // Ready requires zero failed validation rows across all six batches and all three
            // checks matched; warnings alone never lower the status.
            var status = errorsCount == 0 && allMatched
                ? MigrationCertificationStatus.Ready
                : MigrationCertificationStatus.RequiresReview;

            // These fixed limitations are stored on the generic CSV report whatever the outcome of
            // the run.
            var knownLimitations = new[]
            {
                new KnownLimitationDto("Batch/serial numbers", "No batch/serial columns in the current CSV import spec", "Import items without batch tracking, then enable batches and set opening batch quantities manually", "Low — affects only batch-level detail, not committed accounting values", "Manual post-import batch setup"),
                new KnownLimitationDto("Multi-currency ledgers", "This build has no multi-currency support", "Import at base-currency converted values", "Medium if the source held foreign-currency-denominated balances", "Convert manually before import using the correct historical rate"),
            };

            // The data-loss text depends on the status, and the duration is the stopped stopwatch
            // value cast to int.
            await UpsertCertificationAsync(
                MigrationCertificationSourceSystem.GenericCsv,
                MigrationSupportLevel.Standard,
                status,
                "Synthetic sample dataset (ledgers, customers, suppliers, items, opening sales+purchase invoices) run through the real staging -> validation -> commit pipeline against a dedicated disposable test company.",
                reconciliation,
                (int)stopwatch.ElapsedMilliseconds,
                errorsCount,
                warningsCount,
                knownLimitations,
                status == MigrationCertificationStatus.Ready
                    ? "No data loss detected in this test dataset. A real customer export may include fields outside this spec's CSV columns (see Known Limitations) that will not migrate — run this same reconciliation against the actual source data before treating any real import as final."
                    : "Reconciliation differences were found in this test run — do not treat CSV import as certified until they are resolved and this suite is re-run.",
                DateTime.UtcNow,
                userId,
                cancellationToken);

            // The Excel CSV report reuses the status, checks and counts of this same run instead
            // of running again; only the support level, the texts and the limitation list differ.
            await UpsertCertificationAsync(
                MigrationCertificationSourceSystem.ExcelCsv,
                MigrationSupportLevel.Full,
                status,
                "Same pipeline and the same test run as the CSV report — a CSV exported/saved from Excel goes through identical, already-tested code, so no separate Excel-specific run exists.",
                reconciliation,
                (int)stopwatch.ElapsedMilliseconds,
                errorsCount,
                warningsCount,
                new[]
                {
                    new KnownLimitationDto("Native .xlsx binary format", "No XLSX parsing library is included in this project", "In Excel: File -> Save As -> CSV, then use the CSV import", "None if re-saved as plain CSV; merged cells, formulas, and multiple sheets per file are not supported", "Save as CSV before uploading"),
                },
                "Only CSV exported from Excel is tested/supported — a raw .xlsx file will not parse.",
                DateTime.UtcNow,
                userId,
                cancellationToken);

            // Returns the test company and year ids so the caller can open the data the checks ran
            // against.
            return new RunCsvValidationResult(company.Id, fy.Id, status, (int)stopwatch.ElapsedMilliseconds, reconciliation, errorsCount, warningsCount);
        }
        catch (Exception ex)
        {
            // Stopped again here because the exception may come before the earlier Stop call;
            // stopping twice leaves the elapsed time unchanged. Only the generic CSV row is
            // rewritten, with RequiresReview, errorsCount plus one for the exception, and no
            // checks or limitations. The Excel CSV row keeps whatever it held before.
            stopwatch.Stop();
            // Surface failure clearly — never silently report a broken run as Ready.
            await UpsertCertificationAsync(
                MigrationCertificationSourceSystem.GenericCsv,
                MigrationSupportLevel.Standard,
                MigrationCertificationStatus.RequiresReview,
                "Automated validation run did not complete.",
                null,
                (int)stopwatch.ElapsedMilliseconds,
                errorsCount + 1,
                warningsCount,
                null,
                $"Validation run failed: {ex.Message}. Migration Requires Review — do not treat CSV import as certified until this is fixed and re-run.",
                DateTime.UtcNow,
                userId,
                cancellationToken);
            // Rethrown after the failure is recorded, so the caller still sees the original
            // exception.
            throw;
        }
    }
}
