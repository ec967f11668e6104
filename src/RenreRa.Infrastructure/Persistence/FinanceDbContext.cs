/*
 * Maps the finance entities onto relational tables through EF Core. OnModelCreating first applies
 * the assembly's configuration classes, then adds foreign keys, unique indexes and optional
 * document numbers. Last, it walks every entity type to fill in naming and column types that
 * nothing set earlier. That pass only acts where a table name, column name, column type, converter
 * or precision is still missing, so anything configured before it wins. Moved earlier, its
 * defaults would be overwritten or skipped. SnakeCase is the single helper it uses for table and
 * column names.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RenreRa.Domain.Entities;

namespace RenreRa.Infrastructure.Persistence;

/// <summary>
/// Options come in through the primary constructor. Each DbSet property is an expression-bodied
/// Set&lt;T&gt;() call, so it asks the context for the set each time rather than holding a field.
/// </summary>
public class FinanceDbContext(DbContextOptions<FinanceDbContext> options) : DbContext(options)
{
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<AssetCategory> AssetCategories => Set<AssetCategory>();
    public DbSet<AssetDepreciationEntry> AssetDepreciationEntries => Set<AssetDepreciationEntry>();
    public DbSet<AssetDisposal> AssetDisposals => Set<AssetDisposal>();
    public DbSet<AssetTransfer> AssetTransfers => Set<AssetTransfer>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<BackupConfig> BackupConfigs => Set<BackupConfig>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    public DbSet<BankImportMapping> BankImportMappings => Set<BankImportMapping>();
    public DbSet<BankStatementLine> BankStatementLines => Set<BankStatementLine>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<BudgetLine> BudgetLines => Set<BudgetLine>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<ChequePrintConfig> ChequePrintConfigs => Set<ChequePrintConfig>();
    public DbSet<Cheque> Cheques => Set<Cheque>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CostCentre> CostCentres => Set<CostCentre>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<EditionFeature> EditionFeatures => Set<EditionFeature>();
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<FixedAsset> FixedAssets => Set<FixedAsset>();
    public DbSet<Godown> Godowns => Set<Godown>();
    public DbSet<GstRate> GstRates => Set<GstRate>();
    public DbSet<Installation> Installations => Set<Installation>();
    public DbSet<ItemCategory> ItemCategories => Set<ItemCategory>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<LedgerOpeningBalance> LedgerOpeningBalances => Set<LedgerOpeningBalance>();
    public DbSet<Ledger> Ledgers => Set<Ledger>();
    public DbSet<LicenseEvent> LicenseEvents => Set<LicenseEvent>();
    public DbSet<LicenseServerKey> LicenseServerKeys => Set<LicenseServerKey>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<MigrationBatch> MigrationBatches => Set<MigrationBatch>();
    public DbSet<MigrationCertification> MigrationCertifications => Set<MigrationCertification>();
    public DbSet<MigrationRow> MigrationRows => Set<MigrationRow>();
    public DbSet<PaymentAllocation> PaymentAllocations => Set<PaymentAllocation>();
    public DbSet<PaymentMode> PaymentModes => Set<PaymentMode>();
    public DbSet<PaymentTerm> PaymentTerms => Set<PaymentTerm>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PeriodLock> PeriodLocks => Set<PeriodLock>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems => Set<PurchaseInvoiceItem>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseReturnItem> PurchaseReturnItems => Set<PurchaseReturnItem>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<ReceiptAllocation> ReceiptAllocations => Set<ReceiptAllocation>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<RecurringJournal> RecurringJournals => Set<RecurringJournal>();
    public DbSet<RecurringJournalRun> RecurringJournalRuns => Set<RecurringJournalRun>();
    public DbSet<RestoreRun> RestoreRuns => Set<RestoreRun>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<SalesInvoiceItem> SalesInvoiceItems => Set<SalesInvoiceItem>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesReturnItem> SalesReturnItems => Set<SalesReturnItem>();
    public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
    public DbSet<StockAdjustmentItem> StockAdjustmentItems => Set<StockAdjustmentItem>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockCostLayer> StockCostLayers => Set<StockCostLayer>();
    public DbSet<StockLayerConsumption> StockLayerConsumptions => Set<StockLayerConsumption>();
    public DbSet<StockLedger> StockLedgers => Set<StockLedger>();
    public DbSet<StockTransferItem> StockTransferItems => Set<StockTransferItem>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<TcsCategory> TcsCategories => Set<TcsCategory>();
    public DbSet<TcsCollection> TcsCollections => Set<TcsCollection>();
    public DbSet<TdsDeduction> TdsDeductions => Set<TdsDeduction>();
    public DbSet<TdsSection> TdsSections => Set<TdsSection>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<User> Users => Set<User>();
    public DbSet<VoucherEntry> VoucherEntries => Set<VoucherEntry>();
    public DbSet<VoucherType> VoucherTypes => Set<VoucherType>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs first so the explicit configurations in this assembly are already in the model when
        // the fallback naming pass checks what is set.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(FinanceDbContext).Assembly);
        // The naming pass would otherwise name this table tbl_fin_payment_term from
        // SnakeCase("PaymentTerm"). This gives the plural form instead, and since it already
        // starts with tbl_fin_, the pass leaves it alone.
        modelBuilder.Entity<PaymentTerm>().ToTable("tbl_fin_payment_terms");

        // Foreign keys that later migrations add, drop or name, and the restore-run keys BackupService deletes around.
        modelBuilder.Entity<User>().HasOne<Branch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        // Same rule as the User-to-Branch key: with Restrict, deleting a branch that vouchers
        // still reference fails instead of cascading.
        modelBuilder.Entity<Voucher>().HasOne<Branch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        // Links SalesInvoice.TcsCategoryId to a TcsCategory; Restrict keeps a category referenced
        // by invoices from being deleted.
        modelBuilder.Entity<SalesInvoice>().HasOne<TcsCategory>().WithMany().HasForeignKey(x => x.TcsCategoryId).OnDelete(DeleteBehavior.Restrict);
        // Self-reference for the cost centre tree; a parent with children can't be deleted until
        // the children are moved or removed.
        modelBuilder.Entity<CostCentre>().HasOne<CostCentre>().WithMany().HasForeignKey(x => x.ParentCostCentreId).OnDelete(DeleteBehavior.Restrict);
        // Deleting the user recorded in ReopenedBy clears that column rather than blocking the
        // delete or removing the financial year.
        modelBuilder.Entity<FinancialYear>().HasOne<User>().WithMany().HasForeignKey(x => x.ReopenedBy).OnDelete(DeleteBehavior.SetNull);
        // Company, year and locking user are Restrict, so existing locks block their deletion;
        // UnlockedBy is cleared if that user is deleted.
        modelBuilder.Entity<PeriodLock>(b =>
        {
            b.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne<FinancialYear>().WithMany().HasForeignKey(x => x.FinancialYearId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne<User>().WithMany().HasForeignKey(x => x.LockedBy).OnDelete(DeleteBehavior.Restrict);
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UnlockedBy).OnDelete(DeleteBehavior.SetNull);
            // Leads with CompanyId and IsActive, then the period dates, so a query filtering a
            // company's active locks and then comparing dates can use one index.
            b.HasIndex(x => new { x.CompanyId, x.IsActive, x.PeriodStart, x.PeriodEnd });
        });
        // Items, ledgers, opening balances and both invoice types may carry a migration batch;
        // SetNull keeps these rows when the batch row is deleted and only drops the link.
        modelBuilder.Entity<Item>().HasOne<MigrationBatch>().WithMany().HasForeignKey(x => x.MigrationBatchId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<Ledger>().HasOne<MigrationBatch>().WithMany().HasForeignKey(x => x.MigrationBatchId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<LedgerOpeningBalance>().HasOne<MigrationBatch>().WithMany().HasForeignKey(x => x.MigrationBatchId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<PurchaseInvoice>().HasOne<MigrationBatch>().WithMany().HasForeignKey(x => x.MigrationBatchId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<SalesInvoice>().HasOne<MigrationBatch>().WithMany().HasForeignKey(x => x.MigrationBatchId).OnDelete(DeleteBehavior.SetNull);
        // BackupRunId and SafetyBackupRunId both point at BackupRun with Restrict, so a backup run
        // can't be deleted while any restore run references it through either key.
        modelBuilder.Entity<RestoreRun>().HasOne<BackupRun>().WithMany().HasForeignKey(x => x.BackupRunId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<RestoreRun>().HasOne<BackupRun>().WithMany().HasForeignKey(x => x.SafetyBackupRunId).OnDelete(DeleteBehavior.Restrict);
        // The string rule in the naming pass only fills a length for indexed strings, so
        // BankBranch needs its own limit here.
        modelBuilder.Entity<Ledger>().Property(x => x.BankBranch).HasMaxLength(120);

        // Unique keys behind the services' DUPLICATE errors.
        modelBuilder.Entity<Branch>().HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
        // With both indexes, two ledgers in one company can share neither a Code nor a Name.
        modelBuilder.Entity<Ledger>().HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
        modelBuilder.Entity<Ledger>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<PaymentTerm>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<GstRate>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<Unit>().HasIndex(x => new { x.CompanyId, x.ShortName }).IsUnique();
        // ParentCategoryId is part of the key, so the same name may repeat under different parent
        // categories.
        modelBuilder.Entity<ItemCategory>().HasIndex(x => new { x.CompanyId, x.ParentCategoryId, x.Name }).IsUnique();
        modelBuilder.Entity<Brand>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<Godown>().HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
        modelBuilder.Entity<Item>().HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
        // Barcode has its own unique index per company, separate from Code.
        modelBuilder.Entity<Item>().HasIndex(x => new { x.CompanyId, x.Barcode }).IsUnique();
        modelBuilder.Entity<PaymentMode>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<CostCentre>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<AccountGroup>().HasIndex(x => new { x.CompanyId, x.ParentGroupId, x.Name }).IsUnique();
        modelBuilder.Entity<AssetCategory>().HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
        modelBuilder.Entity<FixedAsset>().HasIndex(x => new { x.CompanyId, x.AssetCode }).IsUnique();
        // Scoped by supplier ledger, not company: one supplier can't have the same invoice number
        // twice, but different suppliers may reuse a number.
        modelBuilder.Entity<PurchaseInvoice>().HasIndex(x => new { x.SupplierLedgerId, x.SupplierInvoiceNumber }).IsUnique();
        // EffectiveFrom is in the key, so a section code may have several rows for different start
        // dates but only one per date; TCS categories follow the same rule.
        modelBuilder.Entity<TdsSection>().HasIndex(x => new { x.CompanyId, x.SectionCode, x.EffectiveFrom }).IsUnique();
        modelBuilder.Entity<TcsCategory>().HasIndex(x => new { x.CompanyId, x.CategoryCode, x.EffectiveFrom }).IsUnique();
        // Username and Email are unique across all users; User has no CompanyId to scope them.
        modelBuilder.Entity<User>().HasIndex(x => x.Username).IsUnique();
        modelBuilder.Entity<User>().HasIndex(x => x.Email).IsUnique();
        // A statement line counts as a duplicate only when bank ledger, date, reference, debit,
        // credit and balance all match. Two equal amounts on one day are still accepted when their
        // balances differ.
        modelBuilder.Entity<BankStatementLine>().HasIndex(x => new { x.BankLedgerId, x.TxnDate, x.Reference, x.Debit, x.Credit, x.Balance }).IsUnique();

        // Document numbers are the voucher numbers given at posting, so a draft has none yet.
        foreach (var (type, number) in new[] { (typeof(SalesInvoice), "InvoiceNumber"), (typeof(PurchaseInvoice), "InvoiceNumber"),
                     (typeof(SalesReturn), "ReturnNumber"), (typeof(PurchaseReturn), "ReturnNumber"), (typeof(StockAdjustment), "AdjustmentNumber"),
                     (typeof(StockTransfer), "TransferNumber"), (typeof(Payment), "PaymentNumber"), (typeof(Receipt), "ReceiptNumber") })
            modelBuilder.Entity(type).Property(number).IsRequired(false);

        // Naming for entities without a configuration: tbl_fin_<snake_case> tables, snake_case columns,
        // unsigned ids, lowercase enum text and the money/quantity/rate decimals.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // Renames only tables not already carrying the tbl_fin_ prefix, and a null table name
            // also takes this branch. The new name comes from the CLR class name, so
            // StockCostLayer becomes tbl_fin_stock_cost_layer.
            if (entity.GetTableName()?.StartsWith("tbl_fin_") != true)
                entity.SetTableName("tbl_fin_" + SnakeCase(entity.ClrType.Name));
            // Each property gets a column name first, then at most one storage rule chosen by its
            // CLR type. Strings get a length of 150 only when they sit in an index and have none,
            // as Branch.Code does.
            foreach (var p in entity.GetProperties())
            {
                // Unwraps nullable types so long?, int?, nullable enums and decimal? follow the
                // same rules as their plain forms; Ledger.CreditLimit (decimal?) becomes
                // decimal(15,2) unless configured.
                var type = Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType;
                // Properties with an explicit column name keep it, and Id keeps its default name;
                // everything else becomes snake case, so FinancialYearId becomes
                // financial_year_id.
                if (p.FindAnnotation(RelationalAnnotationNames.ColumnName) is null && p.Name != "Id")
                    p.SetColumnName(SnakeCase(p.Name));
                // A column type or converter already set means a configuration chose the storage,
                // so the type rules are skipped. The column naming above still applies.
                if (p.GetColumnType() is not null || p.GetValueConverter() is not null) continue;
                // A long named Id or ending in Id or By, such as VoucherTypeId, ReferenceId or
                // CreatedBy, becomes bigint unsigned, and other longs keep their default type.
                // Every int, such as LineNo or FailedLoginAttempts, becomes int unsigned whatever
                // its name.
                if (type == typeof(long) && (p.Name == "Id" || p.Name.EndsWith("Id") || p.Name.EndsWith("By")))
                    p.SetColumnType("bigint unsigned");
                else if (type == typeof(int))
                    p.SetColumnType("int unsigned");
                else if (type.IsEnum)
                {
                    // Builds LowercaseEnumConverter<T> for the property's own enum type through
                    // reflection, because the generic argument is only known at runtime.
                    p.SetValueConverter((ValueConverter)Activator.CreateInstance(typeof(LowercaseEnumConverter<>).MakeGenericType(type))!);
                    // Keeps any max length already set and otherwise uses 20, so enum text longer
                    // than that needs an explicit length on its property.
                    p.SetMaxLength(p.GetMaxLength() ?? 20);
                }
                else if (type == typeof(decimal) && p.GetPrecision() is null)
                {
                    // The first matching rule wins. Names containing Qty or ReorderLevel or
                    // ConversionFactor, or ending in Stock, get (15,3). GST, cess and depreciation
                    // rates, RateApplied, names ending in Pct, and Rate on TdsSection or
                    // TcsCategory get (5,2). Everything else gets (15,2). So SalesInvoiceItem.Qty
                    // is decimal(15,3), its CgstRate decimal(5,2) and its plain Rate
                    // decimal(15,2), while TcsCategory.Rate is decimal(5,2), at most 999.99. The
                    // && binds tighter than ||, so the entity check applies only to the Rate test.
                    var (precision, scale) = Regex.IsMatch(p.Name, "Qty|Stock$|ReorderLevel|ConversionFactor") ? (15, 3)
                        : Regex.IsMatch(p.Name, "(Cgst|Sgst|Igst|Cess|Depreciation)Rate$|RateApplied|Pct$") || p.Name == "Rate" && entity.ClrType.Name is nameof(TdsSection) or nameof(TcsCategory) ? (5, 2)
                        : (15, 2);
                    p.SetPrecision(precision);
                    p.SetScale(scale);
                }
                else if (type == typeof(string) && p.GetMaxLength() is null && p.IsIndex())
                    p.SetMaxLength(150);
            }
        }
    }

    /// <summary>
    /// Puts an underscore before each capital that follows a lowercase letter or digit, then
    /// lowercases: PaymentTerm gives payment_term and TdsSection gives tds_section. A capital that
    /// follows another capital gets no underscore, so consecutive capitals run together.
    /// </summary>
    private static string SnakeCase(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
}
