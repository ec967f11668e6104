/*
 * Adds the master-data schema to the finance database through EF Core migrations on MySQL. Up
 * first gives the existing user and company tables a nullable branch column and a nullable default
 * customer ledger column. It then creates ten company-scoped tables, builds their indexes, and
 * adds the foreign keys last, once every column and principal table they need is in place. Each
 * new table keys rows by an auto-increment unsigned bigint Id and carries a company_id. Most
 * tables get a unique index that pairs company_id with a code or name, so a value may repeat
 * across companies but not within one. Down reverses these steps: keys, then tables, then indexes,
 * then columns.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FinanceDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260921165802_Masters")]
    /// <inheritdoc />
    public partial class Masters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is added as nullable with no default, so every existing user row gets
            // NULL. That lets the branch foreign key added at the end of Up attach without failing
            // on old rows that name no branch; a NULL value is never checked against
            // tbl_fin_branch.
            migrationBuilder.AddColumn<ulong>(name: "branch_id", table: "tbl_fin_user", type: "bigint unsigned", nullable: true);
            // This column is nullable for the same reason: existing company rows start as NULL,
            // which the later key to tbl_fin_ledger accepts. Any non-NULL value must then match a
            // ledger Id.
            migrationBuilder.AddColumn<ulong>(name: "default_customer_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);

            // code is varchar(150) rather than longtext because it goes into the unique
            // (company_id, code) index below, and MySQL cannot fully index a longtext column. With
            // utf8mb4 at up to 4 bytes a character, the index key is at most 8 + 150 × 4 = 608
            // bytes.
            migrationBuilder.CreateTable(
                name: "tbl_fin_branch",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    is_default = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // This Id is the principal column that the user and voucher branch_id foreign
                    // keys at the end of Up point to, so this table must exist before those keys
                    // are added.
                    table.PrimaryKey("PK_tbl_fin_branch", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Here the roles swap: name is the bounded varchar(150) column because the unique
            // index is on (company_id, name). code is free-length longtext and may be NULL, so
            // nothing checks it for duplicates.
            migrationBuilder.CreateTable(
                name: "tbl_fin_brand",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    code = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    description = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_brand", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A customer row needs a ledger_id and may have a payment_term_id, but this migration
            // declares no foreign keys on either, so the database does not check that they match a
            // ledger or payment-terms row. gst_registration_type holds at most 20 characters and
            // has no default, so every insert must supply it.
            migrationBuilder.CreateTable(
                name: "tbl_fin_customer",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    gst_registration_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    price_level = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    payment_term_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    is_walkin = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_customer", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // branch_id is nullable and has no foreign key here, so a godown may belong to no
            // branch. The unique index is on (company_id, code), not on the branch, so two
            // branches of one company cannot reuse a godown code.
            migrationBuilder.CreateTable(
                name: "tbl_fin_godown",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    is_default = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_godown", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each rate column is decimal(5,2): exactly two decimals and at most three integer
            // digits, so 18.5 is stored as 18.50 and the largest value is 999.99. effective_from
            // is a nullable date, and only name is unique within a company.
            migrationBuilder.CreateTable(
                name: "tbl_fin_gst_rate",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    tax_category = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    cgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    sgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    igst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    cess_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    effective_from = table.Column<DateOnly>(type: "date", nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_gst_rate", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // parent_category_id is a nullable self-reference with no foreign key, so top-level
            // categories have a NULL parent. The unique index on (company_id, parent_category_id,
            // name) lets one name appear under different parents. MySQL treats NULLs as distinct
            // in a unique index, so it does not stop two top-level categories of one company from
            // sharing a name.
            migrationBuilder.CreateTable(
                name: "tbl_fin_item_category",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    parent_category_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_item_category", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // days is a signed smallint, so it ranges from -32768 to 32767 with no check keeping
            // it non-negative. Term names are unique within a company.
            migrationBuilder.CreateTable(
                name: "tbl_fin_payment_terms",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    days = table.Column<short>(type: "smallint", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_payment_terms", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Supplier has the same ledger_id, payment_term_id, gst_registration_type and audit
            // columns as customer, without price_level or is_walkin. It likewise has no foreign
            // keys in this migration.
            migrationBuilder.CreateTable(
                name: "tbl_fin_supplier",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    gst_registration_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    payment_term_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_supplier", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // decimal_places is an unsigned tinyint, so it ranges from 0 to 255. short_name, not
            // name, is the indexed varchar(150) column, so short names must be unique per company
            // while full names may repeat.
            migrationBuilder.CreateTable(
                name: "tbl_fin_unit",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    short_name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    decimal_places = table.Column<byte>(type: "tinyint unsigned", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_unit", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Item refers to category, brand, unit, alternate unit and tax rate only by id
            // columns, with no foreign keys declared here. Only unit_id is required. Quantity
            // columns use decimal(15,3), which reaches 999,999,999,999.999, and money columns use
            // decimal(15,2), which reaches 9,999,999,999,999.99. conversion_factor, opening_qty
            // and opening_rate are NOT NULL with no database default, so every insert must supply
            // them.
            migrationBuilder.CreateTable(
                name: "tbl_fin_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    category_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    brand_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    alt_unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    conversion_factor = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    hsn_sac = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    gst_rate_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    purchase_rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    sales_rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    mrp = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    opening_qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    opening_rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    min_stock = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: true),
                    max_stock = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: true),
                    reorder_level = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: true),
                    barcode = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    batch_applicable = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    serial_applicable = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    expiry_applicable = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each unique index starts with company_id, so its rule applies within one company.
            // For example, two companies may both have branch code A1, but one company cannot have
            // it twice.
            migrationBuilder.CreateIndex("IX_tbl_fin_branch_company_id_code", "tbl_fin_branch", new[] { "company_id", "code" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_brand_company_id_name", "tbl_fin_brand", new[] { "company_id", "name" }, unique: true);
            // MySQL needs an index on a foreign key column. Creating this one before the
            // AddForeignKey call lets the key use it instead of MySQL making its own.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_default_customer_ledger_id", "tbl_fin_company", "default_customer_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_godown_company_id_code", "tbl_fin_godown", new[] { "company_id", "code" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_gst_rate_company_id_name", "tbl_fin_gst_rate", new[] { "company_id", "name" }, unique: true);
            // barcode is nullable, and a MySQL unique index allows many NULLs. Any number of items
            // without a barcode can therefore coexist, while a given non-NULL barcode may appear
            // only once per company.
            migrationBuilder.CreateIndex("IX_tbl_fin_item_company_id_barcode", "tbl_fin_item", new[] { "company_id", "barcode" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_item_company_id_code", "tbl_fin_item", new[] { "company_id", "code" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_item_category_company_id_parent_category_id_name", "tbl_fin_item_category", new[] { "company_id", "parent_category_id", "name" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_payment_terms_company_id_name", "tbl_fin_payment_terms", new[] { "company_id", "name" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_unit_company_id_short_name", "tbl_fin_unit", new[] { "company_id", "short_name" }, unique: true);
            // These two indexes back the branch foreign keys. Up never adds
            // tbl_fin_voucher.branch_id, so that column must already exist when this runs, or both
            // the index and its key fail.
            migrationBuilder.CreateIndex("IX_tbl_fin_user_branch_id", "tbl_fin_user", "branch_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_voucher_branch_id", "tbl_fin_voucher", "branch_id");

            // With Restrict, a branch still named by any user or voucher cannot be deleted; the
            // referencing rows must be cleared or moved first.
            migrationBuilder.AddForeignKey("FK_tbl_fin_user_tbl_fin_branch_branch_id", "tbl_fin_user", "branch_id", "tbl_fin_branch", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_voucher_tbl_fin_branch_branch_id", "tbl_fin_voucher", "branch_id", "tbl_fin_branch", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            // The same Restrict rule protects a ledger that a company uses as its default customer
            // ledger.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_default_customer_ledger_id", "tbl_fin_company", "default_customer_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <summary>
        /// Down reverses Up. All rows in the ten tables and the values in the two added columns are
        /// lost, and running Up again brings them back empty or NULL.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys from the surviving user, voucher and company tables go first. MySQL
            // will not drop a referenced table, or an index a foreign key still relies on, while
            // that key exists.
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_company_tbl_fin_ledger_default_customer_ledger_id", table: "tbl_fin_company");
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_user_tbl_fin_branch_branch_id", table: "tbl_fin_user");
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_voucher_tbl_fin_branch_branch_id", table: "tbl_fin_voucher");
            // Keep this drop order if tables are added. The first group goes before the branch,
            // brand, tax-rate, category, unit and payment-terms tables they may reference.
            migrationBuilder.DropTable("tbl_fin_customer");
            migrationBuilder.DropTable("tbl_fin_godown");
            migrationBuilder.DropTable("tbl_fin_item");
            migrationBuilder.DropTable("tbl_fin_supplier");
            migrationBuilder.DropTable("tbl_fin_branch");
            migrationBuilder.DropTable("tbl_fin_brand");
            migrationBuilder.DropTable("tbl_fin_gst_rate");
            migrationBuilder.DropTable("tbl_fin_item_category");
            migrationBuilder.DropTable("tbl_fin_unit");
            migrationBuilder.DropTable("tbl_fin_payment_terms");
            // These indexes can only go now, after their foreign keys were removed above.
            migrationBuilder.DropIndex(name: "IX_tbl_fin_voucher_branch_id", table: "tbl_fin_voucher");
            migrationBuilder.DropIndex(name: "IX_tbl_fin_user_branch_id", table: "tbl_fin_user");
            migrationBuilder.DropIndex(name: "IX_tbl_fin_company_default_customer_ledger_id", table: "tbl_fin_company");
            // Columns are dropped last, once no key or index depends on them.
            migrationBuilder.DropColumn(name: "branch_id", table: "tbl_fin_user");
            // This discards every company's stored default customer ledger. If Up runs again, the
            // column comes back as NULL for all companies.
            migrationBuilder.DropColumn(name: "default_customer_ledger_id", table: "tbl_fin_company");
        }
    }
}
