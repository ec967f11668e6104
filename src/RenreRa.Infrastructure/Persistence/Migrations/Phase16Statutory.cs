/*
 * Extends the finance schema with rate tables, per-transaction records and company-level ledger
 * links for TDS and TCS, and removes them again on rollback. Up first adds nullable ledger
 * references on the company table and a TCS amount and category reference on sales invoices. It
 * then creates the category, collection, deduction and section tables, then the indexes, and adds
 * the foreign keys last, so every constraint is built after both its column and its target exist.
 * Down undoes these steps in reverse dependency order: constraints, then child tables, parent
 * tables, indexes and finally columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921184500_Phase16Statutory")]
    public partial class Phase16Statutory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both ledger columns are nullable, so existing company rows stay valid without a
            // value. Once set, each must name an existing tbl_fin_ledger row, which the foreign
            // keys added at the end of Up enforce.
            migrationBuilder.AddColumn<ulong>(name: "tds_payable_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "tcs_payable_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // decimal(15,2) keeps two decimal places and up to 13 integer digits, so the largest
            // amount this column holds is 9999999999999.99.
            migrationBuilder.AddColumn<decimal>(name: "tcs_amount", table: "tbl_fin_sales_invoice", type: "decimal(15,2)", precision: 15, scale: 2, nullable: false);
            // Nullable because an invoice need not carry a TCS category. When set, it must point
            // at a tbl_fin_tcs_category row through the foreign key added below.
            migrationBuilder.AddColumn<ulong>(name: "tcs_category_id", table: "tbl_fin_sales_invoice", type: "bigint unsigned", nullable: true);

            // Each row is one rate for one company and category code over a date window that
            // starts at effective_from and ends at effective_until when set, or stays open when it
            // is null. category_code is varchar(150) rather than longtext because MySQL cannot
            // index a text column at full length, and the code is part of the unique index created
            // below. rate is decimal(5,2), so the largest storable rate is 999.99.
            migrationBuilder.CreateTable(
                name: "tbl_fin_tcs_category",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    category_code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    description = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    threshold_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    effective_from = table.Column<DateOnly>(type: "date", nullable: false),
                    effective_until = table.Column<DateOnly>(type: "date", nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an auto-increment unsigned 64-bit key, matching the bigint unsigned
                    // type of every column that refers to a row here.
                    table.PrimaryKey("PK_tbl_fin_tcs_category", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // One row per collected amount ties a sales invoice, a category, a company and a
            // financial year to the taxable base, the rate used and the resulting amount. Because
            // rate_applied is stored next to category_id, the row keeps the rate it was charged at
            // even if the category row's rate is later edited.
            migrationBuilder.CreateTable(
                name: "tbl_fin_tcs_collection",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    sales_invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    category_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    taxable_base = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    rate_applied = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    tcs_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_tcs_collection", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each row records one withheld amount against a section and a deductee ledger.
            // payment_id and voucher_id are nullable, so a deduction can be stored before it is
            // tied to either. The challan and deposit columns stay null until they are filled, and
            // status holds at most 20 characters.
            migrationBuilder.CreateTable(
                name: "tbl_fin_tds_deduction",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    payment_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    section_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    deductee_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    taxable_base = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    rate_applied = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    tds_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    challan_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    challan_date = table.Column<DateOnly>(type: "date", nullable: true),
                    deposited_date = table.Column<DateOnly>(type: "date", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_tds_deduction", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Same shape as the category table, with section_code in place of category_code and an
            // optional deductee_type of at most 20 characters. section_code is varchar(150) for
            // the same indexing reason.
            migrationBuilder.CreateTable(
                name: "tbl_fin_tds_section",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    section_code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    nature_of_payment = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    threshold_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    deductee_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    effective_from = table.Column<DateOnly>(type: "date", nullable: false),
                    effective_until = table.Column<DateOnly>(type: "date", nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_tds_section", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // These non-unique indexes cover each new foreign key column, so many companies may
            // share one payable ledger and many invoices may share one category.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_tcs_payable_ledger_id", "tbl_fin_company", "tcs_payable_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_tds_payable_ledger_id", "tbl_fin_company", "tds_payable_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_sales_invoice_tcs_category_id", "tbl_fin_sales_invoice", "tcs_category_id");
            // Unique on company, code and start date. A company can keep several rows for the same
            // code only if each starts on a different date, for example one code starting in one
            // year and again with a new rate the next. A second row with the same three values
            // fails to insert.
            migrationBuilder.CreateIndex("IX_tbl_fin_tcs_category_company_id_category_code_effective_from", "tbl_fin_tcs_category", new[] { "company_id", "category_code", "effective_from" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_tds_section_company_id_section_code_effective_from", "tbl_fin_tds_section", new[] { "company_id", "section_code", "effective_from" }, unique: true);

            // With Restrict, deleting a category still named by any invoice, or a ledger still
            // named as a company's payable ledger, is refused by the database instead of cascading
            // or clearing the reference.
            migrationBuilder.AddForeignKey("FK_tbl_fin_sales_invoice_tbl_fin_tcs_category_tcs_category_id", "tbl_fin_sales_invoice", "tcs_category_id", "tbl_fin_tcs_category", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_tcs_payable_ledger_id", "tbl_fin_company", "tcs_payable_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_tds_payable_ledger_id", "tbl_fin_company", "tds_payable_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first: MySQL refuses to drop an index that still backs a foreign
            // key, and these constraints point at tables and columns removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_tds_payable_ledger_id",
                table: "tbl_fin_company");

            // This constraint points into tbl_fin_tcs_category, so it must be removed before that
            // table is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_sales_invoice_tbl_fin_tcs_category_tcs_category_id",
                table: "tbl_fin_sales_invoice");

            // Collection and deduction tables are dropped before the category and section tables,
            // since they reference those rows and the parent drop would fail while the references
            // remain.
            migrationBuilder.DropTable(
                name: "tbl_fin_tcs_collection");

            migrationBuilder.DropTable(
                name: "tbl_fin_tds_deduction");

            // Dropping a table also drops its own indexes, which is why the unique code-and-date
            // indexes created in Up have no matching DropIndex.
            migrationBuilder.DropTable(
                name: "tbl_fin_tcs_category");

            migrationBuilder.DropTable(
                name: "tbl_fin_tds_section");

            // These indexes can only be dropped after their foreign keys are gone, and they must
            // go before their columns.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_sales_invoice_tcs_category_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_tds_payable_ledger_id",
                table: "tbl_fin_company");

            // Dropping these columns discards any stored amounts and links; rolling forward again
            // restores the columns empty.
            migrationBuilder.DropColumn(
                name: "tcs_amount",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "tcs_category_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "tds_payable_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
