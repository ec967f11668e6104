/*
 * Maps the Company entity onto the tbl_fin_company table for EF Core: plain descriptive columns,
 * then a long run of optional links to ledgers and a godown, then the foreign-key rules for those
 * links. Configure is called by EF Core while it builds the model, so every column name, width,
 * type and default here shapes both queries and generated schema. The types "bigint unsigned" and
 * "json" are MySQL column types, so the key and every reference column must match the unsigned
 * bigint keys of the tables they point to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence.Configurations;

public class CompanyConfiguration : IEntityTypeConfiguration<Company>
{
    public void Configure(EntityTypeBuilder<Company> builder)
    {
        builder.ToTable("tbl_fin_company");
        builder.HasKey(x => x.Id);
        // Only the key keeps EF Core's default column name; every other property below gets an
        // explicit snake_case name.
        builder.Property(x => x.Id).HasColumnType("bigint unsigned");

        // HasMaxLength only caps width, so shorter values pass. Name is the only text column here
        // that is marked required.
        builder.Property(x => x.Name).HasColumnName("name").HasMaxLength(150).IsRequired();
        builder.Property(x => x.LegalName).HasColumnName("legal_name").HasMaxLength(200);
        builder.Property(x => x.Gstin).HasColumnName("gstin").HasMaxLength(15);
        builder.Property(x => x.Pan).HasColumnName("pan").HasMaxLength(10);
        builder.Property(x => x.Address).HasColumnName("address").HasMaxLength(255);
        builder.Property(x => x.City).HasColumnName("city").HasMaxLength(80);
        builder.Property(x => x.State).HasColumnName("state").HasMaxLength(80);
        builder.Property(x => x.StateCode).HasColumnName("state_code").HasMaxLength(2);
        builder.Property(x => x.Pincode).HasColumnName("pincode").HasMaxLength(10);
        // A database default only applies when the insert leaves the column out. EF Core does that
        // when the property still holds its CLR default, which for a string is null, so a null
        // Country is stored as "India".
        builder.Property(x => x.Country).HasColumnName("country").HasMaxLength(60).HasDefaultValue("India");
        builder.Property(x => x.Phone).HasColumnName("phone").HasMaxLength(30);
        builder.Property(x => x.Email).HasColumnName("email").HasMaxLength(120);
        builder.Property(x => x.LogoPath).HasColumnName("logo_path").HasMaxLength(255);
        // Mapped as "text" rather than given a max length, so terms are not capped at the widths
        // used for the other text columns.
        builder.Property(x => x.InvoiceTerms).HasColumnName("invoice_terms").HasColumnType("text");
        builder.Property(x => x.InvoiceFooterNote).HasColumnName("invoice_footer_note").HasMaxLength(255);
        // When FyStartMonth is still 0 at insert, EF Core omits it and the column default of 4 is
        // stored instead.
        builder.Property(x => x.FyStartMonth).HasColumnName("fy_start_month").HasDefaultValue((byte)4);

        // Each reference column uses the same unsigned bigint type as the key. A mismatch with the
        // referenced table's key type would make the database reject the foreign-key constraints
        // declared below.
        builder.Property(x => x.DefaultCustomerLedgerId).HasColumnName("default_customer_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.SalesLedgerId).HasColumnName("sales_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.PurchaseLedgerId).HasColumnName("purchase_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.OutputCgstLedgerId).HasColumnName("output_cgst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.OutputSgstLedgerId).HasColumnName("output_sgst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.OutputIgstLedgerId).HasColumnName("output_igst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.InputCgstLedgerId).HasColumnName("input_cgst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.InputSgstLedgerId).HasColumnName("input_sgst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.InputIgstLedgerId).HasColumnName("input_igst_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.RoundOffLedgerId).HasColumnName("round_off_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.DefaultGodownId).HasColumnName("default_godown_id").HasColumnType("bigint unsigned");
        // The column holds text up to 10 characters with a default of Block. Any policy value,
        // after conversion, must fit that width or the write fails.
        builder.Property(x => x.NegativeStockPolicy).HasColumnName("negative_stock_policy").HasMaxLength(10).HasDefaultValue(NegativeStockPolicy.Block).HasLowercaseStringConversion();
        builder.Property(x => x.StockValuationMethod).HasColumnName("stock_valuation_method").HasMaxLength(20).HasDefaultValue(StockValuationMethod.WeightedAverage).HasLowercaseStringConversion();
        builder.Property(x => x.InventoryLedgerId).HasColumnName("inventory_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.CogsLedgerId).HasColumnName("cogs_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.PdcReceivableLedgerId).HasColumnName("pdc_receivable_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.PdcPayableLedgerId).HasColumnName("pdc_payable_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreditLimitPolicy).HasColumnName("credit_limit_policy").HasMaxLength(10).HasDefaultValue(CreditLimitPolicy.None).HasLowercaseStringConversion();
        builder.Property(x => x.TdsPayableLedgerId).HasColumnName("tds_payable_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.TcsPayableLedgerId).HasColumnName("tcs_payable_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.BankChargesLedgerId).HasColumnName("bank_charges_ledger_id").HasColumnType("bigint unsigned");
        // Holds raw JSON text in a MySQL json column, which rejects malformed JSON on write, so
        // the string must be valid JSON or null.
        builder.Property(x => x.AgeingBucketsJson).HasColumnName("ageing_buckets").HasColumnType("json");
        builder.Property(x => x.RetainedEarningsLedgerId).HasColumnName("retained_earnings_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.AssetDisposalLedgerId).HasColumnName("asset_disposal_ledger_id").HasColumnType("bigint unsigned");
        builder.Property(x => x.MigrationOpeningBalanceLedgerId).HasColumnName("migration_opening_balance_ledger_id").HasColumnType("bigint unsigned");
        // IsLocked and IsActive carry database defaults of false and true. These apply whenever EF
        // Core omits the column on insert.
        builder.Property(x => x.IsLocked).HasColumnName("is_locked").HasDefaultValue(false);
        builder.Property(x => x.IsActive).HasColumnName("is_active").HasDefaultValue(true);
        builder.Property(x => x.CreatedBy).HasColumnName("created_by").HasColumnType("bigint unsigned");
        builder.Property(x => x.CreatedAt).HasColumnName("created_at");
        builder.Property(x => x.UpdatedAt).HasColumnName("updated_at");

        // Deleting a user sets created_by to null on the company, so CreatedBy has to be nullable
        // for this rule to hold.
        builder.HasOne<User>().WithMany().HasForeignKey(x => x.CreatedBy).OnDelete(DeleteBehavior.SetNull);
        
        // None of these relationships has a navigation property, so EF Core tells the many links
        // to Ledger apart only by their foreign-key properties. Restrict means a ledger cannot be
        // deleted while any company still points to it through one of these columns.
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.DefaultCustomerLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.SalesLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.PurchaseLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.OutputCgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.OutputSgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.OutputIgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.InputCgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.InputSgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.InputIgstLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.RoundOffLedgerId).OnDelete(DeleteBehavior.Restrict);
        // The single link to Godown follows the same Restrict rule, so the default godown cannot
        // be removed while a company still references it.
        builder.HasOne<Godown>().WithMany().HasForeignKey(x => x.DefaultGodownId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.InventoryLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.CogsLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.PdcReceivableLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.PdcPayableLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.TdsPayableLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.TcsPayableLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.BankChargesLedgerId).OnDelete(DeleteBehavior.Restrict);
        
        // These three links follow the same Restrict rule as the links above. Adding another
        // ledger link needs both a bigint unsigned property mapping and its own relationship line
        // here.
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.RetainedEarningsLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.AssetDisposalLedgerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<Ledger>().WithMany().HasForeignKey(x => x.MigrationOpeningBalanceLedgerId).OnDelete(DeleteBehavior.Restrict);
    }
}
