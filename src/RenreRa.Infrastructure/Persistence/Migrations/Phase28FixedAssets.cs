/*
 * Creates the fixed-asset schema. It adds a per-company category table with default depreciation
 * settings and three ledger links, an asset register, and three history tables for depreciation
 * entries, disposals and transfers, each keyed by asset_id. It also adds a nullable
 * disposal-ledger column to the company table, indexed and tied to tbl_fin_ledger with a restrict
 * rule. Up adds that column before its index and foreign key, and Down removes the foreign key
 * first, then the tables, then the index and column. Money columns are decimal(15,2), so they hold
 * up to 13 integer digits and two decimals, for example 9999999999999.99.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260923014847_Phase28FixedAssets")]
    public partial class Phase28FixedAssets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing company rows need no value. Its index and foreign key are only
            // added at the end of Up, after the new tables exist.
            migrationBuilder.AddColumn<ulong>(name: "asset_disposal_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);

            // Categories belong to a company and carry defaults for their assets. The three ledger
            // ids are nullable, so a category can be saved before its accounts are chosen.
            // default_depreciation_rate is decimal(5,2), so it holds values up to 999.99, for
            // example 15.00.
            migrationBuilder.CreateTable(
                name: "tbl_fin_asset_category",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    asset_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    accumulated_depreciation_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    depreciation_expense_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    default_depreciation_method = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    default_depreciation_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an identity column, so the database assigns category ids and inserts
                    // leave it out.
                    table.PrimaryKey("PK_tbl_fin_asset_category", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // One row per depreciation period of an asset. Opening value, amount and closing value
            // are all stored; the schema does not derive closing_value, so opening 10000.00 less
            // 1500.00 gives 8500.00 only if the code writing the row computes it. voucher_id and
            // the audit columns are nullable, so a row can be saved without them.
            migrationBuilder.CreateTable(
                name: "tbl_fin_asset_depreciation_entry",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    asset_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    period_start = table.Column<DateOnly>(type: "date", nullable: false),
                    period_end = table.Column<DateOnly>(type: "date", nullable: false),
                    opening_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    depreciation_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    closing_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint on this table; no index or foreign
                    // key on asset_id is created here.
                    table.PrimaryKey("PK_tbl_fin_asset_depreciation_entry", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A disposal stores a snapshot of its figures instead of computing them. With cost
            // 50000.00 and accumulated depreciation 30000.00 the net book value is 20000.00, and
            // proceeds of 22000.00 give a gain_loss of 2000.00. The table itself does not enforce
            // these relationships. reason is nullable longtext, so a disposal can be recorded
            // without an explanation.
            migrationBuilder.CreateTable(
                name: "tbl_fin_asset_disposal",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    asset_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    disposal_date = table.Column<DateOnly>(type: "date", nullable: false),
                    disposal_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    sale_proceeds = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    cost_at_disposal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    accumulated_depreciation_at_disposal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    net_book_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    gain_loss = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // As with the other history tables, only the primary key is declared; asset_id
                    // and voucher_id carry no foreign key in this migration.
                    table.PrimaryKey("PK_tbl_fin_asset_disposal", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Every from/to column is nullable, so a transfer can record a branch move, a
            // free-text location move, or both. A row with all four null still satisfies the
            // schema.
            migrationBuilder.CreateTable(
                name: "tbl_fin_asset_transfer",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    asset_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    transfer_date = table.Column<DateOnly>(type: "date", nullable: false),
                    from_branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    to_branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    from_location = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    to_location = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Identity key; transfer rows can be read back by Id order, and no other index
                    // is created on this table.
                    table.PrimaryKey("PK_tbl_fin_asset_transfer", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The asset register. Each asset belongs to a company and a category, and
            // purchase_value and gst_amount are stored separately from capitalized_value.
            // capitalized_value is nullable alongside capitalization_date and
            // capitalization_voucher_id, so an asset can be saved without capitalization details.
            // useful_life_years is decimal(15,2), so fractional lives such as 2.50 fit.
            // depreciation_method and depreciation_rate use the same types as the category
            // defaults, so those defaults copy over without conversion.
            migrationBuilder.CreateTable(
                name: "tbl_fin_fixed_asset",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    category_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    asset_code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    asset_name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    purchase_date = table.Column<DateOnly>(type: "date", nullable: false),
                    capitalization_date = table.Column<DateOnly>(type: "date", nullable: true),
                    supplier_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    invoice_reference = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    purchase_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    gst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    capitalized_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    location = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cost_centre_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    useful_life_years = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    depreciation_method = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    depreciation_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: true),
                    residual_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    capitalization_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Identity primary key; the unique company/asset_code index is added below,
                    // after all tables exist.
                    table.PrimaryKey("PK_tbl_fin_fixed_asset", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Category names are unique per company, not globally. Two companies may each have a
            // category with the same name, but a duplicate name within one company fails with a
            // unique-key error.
            migrationBuilder.CreateIndex("IX_tbl_fin_asset_category_company_id_name", "tbl_fin_asset_category", new[] { "company_id", "name" }, unique: true);
            // Plain index on the disposal-ledger column, created before the foreign key so that
            // MySQL uses this named index instead of creating its own.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_asset_disposal_ledger_id", "tbl_fin_company", "asset_disposal_ledger_id");
            // Asset codes are unique within a company. asset_code is a bounded varchar(150), which
            // lets it sit in this composite unique index; the longtext asset_name could not be
            // indexed this way without a prefix.
            migrationBuilder.CreateIndex("IX_tbl_fin_fixed_asset_company_id_asset_code", "tbl_fin_fixed_asset", new[] { "company_id", "asset_code" }, unique: true);

            // Restrict blocks deleting a ledger that any company still names as its disposal
            // ledger. The column stays nullable, so companies without one are not affected.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_asset_disposal_ledger_id", "tbl_fin_company", "asset_disposal_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because MySQL won't drop the index or column that
            // backs it while the constraint still exists.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_asset_disposal_ledger_id",
                table: "tbl_fin_company");

            // Tables are dropped child first, so entries, disposals and transfers go before the
            // fixed assets, and those go before categories.
            migrationBuilder.DropTable(
                name: "tbl_fin_asset_depreciation_entry");

            // Disposal rows hold stored gain/loss and book-value snapshots; dropping the table
            // discards them, and nothing left in the schema can rebuild them.
            migrationBuilder.DropTable(
                name: "tbl_fin_asset_disposal");

            // Transfer history is dropped next, and its branch and location movements are lost
            // with it.
            migrationBuilder.DropTable(
                name: "tbl_fin_asset_transfer");

            // Dropping the register also removes the unique company/asset_code index that was
            // created on it.
            migrationBuilder.DropTable(
                name: "tbl_fin_fixed_asset");

            // The category table is the last table removed, and its unique company/name index goes
            // with it.
            migrationBuilder.DropTable(
                name: "tbl_fin_asset_category");

            // The index and column come last, after the foreign key is gone.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_asset_disposal_ledger_id",
                table: "tbl_fin_company");

            // Removing the column discards each company's chosen disposal ledger; running Up again
            // recreates the column empty.
            migrationBuilder.DropColumn(
                name: "asset_disposal_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
