#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921174500_InventoryReturns")]
    public partial class InventoryReturns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing company rows need a value for a new non-null column, so each one gets
            // 'weightedaverage'. Later inserts that leave the column out get the same default. The
            // method name can be at most 20 characters long.
            migrationBuilder.AddColumn<string>(name: "stock_valuation_method", table: "tbl_fin_company", type: "varchar(20)", maxLength: 20, nullable: false, defaultValue: "weightedaverage").Annotation("MySql:CharSet", "utf8mb4");
            // Nullable, so existing companies migrate with no inventory ledger set. The foreign
            // key added at the end of Up only checks non-null values against tbl_fin_ledger.
            migrationBuilder.AddColumn<ulong>(name: "inventory_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // Like inventory_ledger_id, this column is NULL for every existing company after Up,
            // and the nullable foreign key accepts that.
            migrationBuilder.AddColumn<ulong>(name: "cogs_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);

            // Line rows of a purchase return. return_id holds the Id of a tbl_fin_purchase_return
            // row, which is created later in Up. That order works only because no constraint joins
            // the two tables. Quantities use decimal(15,3), up to 999999999999.999. Money columns
            // use decimal(15,2), up to 9999999999999.99.
            migrationBuilder.CreateTable(
                name: "tbl_fin_purchase_return_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    return_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    line_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    hsn_sac = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    taxable_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    gst_rate_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    sgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    igst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    cgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    sgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    igst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    line_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key. Nothing in the schema makes (return_id, line_no) unique,
                    // so the database will accept two lines with the same line_no on one return.
                    table.PrimaryKey("PK_tbl_fin_purchase_return_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Sales return header. It has the same column set as tbl_fin_purchase_return, with
            // customer columns in place of the supplier ones. Its text columns are longtext and no
            // column has a database default. Every insert must therefore supply status and all
            // eight money totals. original_invoice_id and customer_ledger_id are required, while
            // branch_id, godown_id and voucher_id may be NULL.
            migrationBuilder.CreateTable(
                name: "tbl_fin_sales_return",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    original_invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    return_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    return_date = table.Column<DateOnly>(type: "date", nullable: false),
                    customer_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    customer_gstin = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    place_of_supply_state_code = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    reason = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    subtotal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    taxable_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    cgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    sgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    igst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    round_off = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    grand_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    posted_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    posted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancelled_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancel_reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Only the primary key is declared for this table in this migration.
                    // company_id, original_invoice_id, customer_ledger_id and voucher_id are
                    // stored by value, and the database does not check them against other tables.
                    table.PrimaryKey("PK_tbl_fin_sales_return", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Sales return lines, with the same columns and precisions as the purchase return
            // lines. return_id holds a tbl_fin_sales_return Id. gst_rate_id may be NULL, but the
            // three rate columns are required. Each line therefore always stores its own rates,
            // each at most 999.99 under decimal(5,2).
            migrationBuilder.CreateTable(
                name: "tbl_fin_sales_return_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    return_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    line_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    hsn_sac = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    taxable_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    gst_rate_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    sgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    igst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    cgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    sgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    igst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    line_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // As with the purchase return lines, the primary key is the only constraint.
                    // Down drops this table before tbl_fin_sales_return.
                    table.PrimaryKey("PK_tbl_fin_sales_return_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Stock adjustment header. Unlike the return tables, godown_id is required here, so
            // every adjustment names exactly one godown. There are no money totals or voucher_id;
            // any value sits in the optional rate on each item row.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_adjustment",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    adjustment_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    adjustment_date = table.Column<DateOnly>(type: "date", nullable: false),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    reason = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    posted_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    posted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancelled_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancel_reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Only the primary key is declared. company_id, financial_year_id and
                    // godown_id are stored by value.
                    table.PrimaryKey("PK_tbl_fin_stock_adjustment", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Adjustment lines. adjustment_id holds a tbl_fin_stock_adjustment Id. direction is
            // free text of up to 20 characters, and the database does not limit it to a fixed set
            // of values. rate is nullable, so a line can carry a quantity with no cost attached.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_adjustment_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    adjustment_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    line_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    direction = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true)
                },
                constraints: table =>
                {
                    // Primary key only. item_id and unit_id are not checked against any other
                    // table here.
                    table.PrimaryKey("PK_tbl_fin_stock_adjustment_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Cost layer rows, each tied to one company, item and godown, with a fixed rate and a
            // txn_date. qty_original and qty_remaining share decimal(15,3), so they compare
            // without rounding. source_type is required and limited to 20 characters.
            // source_reference_type and source_reference_id are both optional, so a layer can
            // exist with no reference.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_cost_layer",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    qty_original = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    qty_remaining = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    txn_date = table.Column<DateOnly>(type: "date", nullable: false),
                    source_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    source_reference_type = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    source_reference_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key only. Nothing here makes qty_remaining stay within 0 and
                    // qty_original; the decimal type alone allows negative values.
                    table.PrimaryKey("PK_tbl_fin_stock_cost_layer", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Consumption rows. layer_id carries the Id of a tbl_fin_stock_cost_layer row, and no
            // constraint in this migration ties the two, so the database accepts any value. Unlike
            // the layer's source reference, reference_type and reference_id are both required
            // here. Each row must therefore name what drew from the layer.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_layer_consumption",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    layer_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    reference_type = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    reference_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    txn_date = table.Column<DateOnly>(type: "date", nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key only. This table has no created_by column, unlike
                    // tbl_fin_stock_cost_layer.
                    table.PrimaryKey("PK_tbl_fin_stock_layer_consumption", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Stock transfer header. from_godown_id and to_godown_id are both required. It has no
            // money totals and no voucher_id, unlike the return tables. It shares the same status,
            // idempotency and created/posted/cancelled audit columns as the other document
            // headers.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_transfer",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    transfer_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    transfer_date = table.Column<DateOnly>(type: "date", nullable: false),
                    from_godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    to_godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    posted_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    posted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancelled_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancel_reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Primary key only. company_id, financial_year_id and both godown ids are
                    // stored by value.
                    table.PrimaryKey("PK_tbl_fin_stock_transfer", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Transfer lines hold only item, unit and a decimal(15,3) quantity, with no rate.
            // transfer_id holds a tbl_fin_stock_transfer Id.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_transfer_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    transfer_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    line_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false)
                },
                constraints: table =>
                {
                    // Primary key only. Down drops this table before tbl_fin_stock_transfer.
                    table.PrimaryKey("PK_tbl_fin_stock_transfer_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Purchase return header. Its foreign keys point only to tables that exist before this
            // migration runs, so its place in Up does not depend on the other new tables. Text
            // columns have fixed lengths: place_of_supply_state_code is at most 2 characters,
            // supplier_gstin 15, return_number 40, reason 255. status defaults to 'draft' and
            // every total defaults to 0. These defaults apply only to inserts that leave the
            // column out.
            migrationBuilder.CreateTable(
                name: "tbl_fin_purchase_return",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    original_invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    return_number = table.Column<string>(type: "varchar(40)", maxLength: 40, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    return_date = table.Column<DateOnly>(type: "date", nullable: false),
                    supplier_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    supplier_gstin = table.Column<string>(type: "varchar(15)", maxLength: 15, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    place_of_supply_state_code = table.Column<string>(type: "varchar(2)", maxLength: 2, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    reason = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false, defaultValue: "draft").Annotation("MySql:CharSet", "utf8mb4"),
                    subtotal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    discount_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    taxable_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    cgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    sgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    igst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    round_off = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    grand_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    narration = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    posted_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    posted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancelled_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancel_reason = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // The constraints below all use Restrict. A referenced row cannot be deleted
                    // while any purchase return still points to it.
                    table.PrimaryKey("PK_tbl_fin_purchase_return", x => x.Id);
                    // A company that has any purchase return cannot be deleted.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_company_company_id", x => x.company_id, "tbl_fin_company", "Id", onDelete: ReferentialAction.Restrict);
                    // This name is exactly 64 characters long, ending in a tilde, which matches
                    // MySQL's identifier length limit. Down never names it, because dropping the
                    // table removes it.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_financial_year_financial_yea~", x => x.financial_year_id, "tbl_fin_financial_year", "Id", onDelete: ReferentialAction.Restrict);
                    // godown_id is nullable. A NULL value needs no matching godown, and a non-null
                    // value must match an existing tbl_fin_godown Id.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_godown_godown_id", x => x.godown_id, "tbl_fin_godown", "Id", onDelete: ReferentialAction.Restrict);
                    // supplier_ledger_id is required, so every purchase return must name an
                    // existing ledger.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_ledger_supplier_ledger_id", x => x.supplier_ledger_id, "tbl_fin_ledger", "Id", onDelete: ReferentialAction.Restrict);
                    // Every purchase return must point at an existing purchase invoice, and that
                    // invoice cannot be deleted while a return refers to it. This name is also cut
                    // to 64 characters and ends in a tilde.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_purchase_invoice_original_in~", x => x.original_invoice_id, "tbl_fin_purchase_invoice", "Id", onDelete: ReferentialAction.Restrict);
                    // voucher_id may stay NULL. Once it is set, the voucher row it names cannot be
                    // deleted while the return refers to it.
                    table.ForeignKey("FK_tbl_fin_purchase_return_tbl_fin_voucher_voucher_id", x => x.voucher_id, "tbl_fin_voucher", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Creating these company indexes before the foreign keys at the end of Up lets MySQL
            // use them to back those keys instead of adding indexes of its own. Down relies on
            // these exact names when it drops them.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_cogs_ledger_id", "tbl_fin_company", "cogs_ledger_id");
            // Backs the inventory_ledger_id foreign key added at the end of Up, in the same way as
            // the cogs_ledger_id index.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_inventory_ledger_id", "tbl_fin_company", "inventory_ledger_id");
            // company_id is the leading column. This one index therefore serves both lookups by
            // company and year and the company_id foreign key, so no separate company_id index is
            // created.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_company_id_financial_year_id", "tbl_fin_purchase_return", new[] { "company_id", "financial_year_id" });
            // One company cannot have two purchase returns with the same idempotency key. A MySQL
            // unique index allows any number of NULLs, so returns without a key never collide. The
            // column is varchar(100), short enough for MySQL to index in full.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_company_id_idempotency_key", "tbl_fin_purchase_return", new[] { "company_id", "idempotency_key" }, unique: true);
            // financial_year_id is only the second column of the composite index above, so its
            // foreign key needs this index of its own.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_financial_year_id", "tbl_fin_purchase_return", "financial_year_id");
            // Backs the godown_id foreign key. NULL godown values are stored in the index as well.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_godown_id", "tbl_fin_purchase_return", "godown_id");
            // Backs the original_invoice_id foreign key and lookups of the returns against one
            // invoice.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_original_invoice_id", "tbl_fin_purchase_return", "original_invoice_id");
            // Backs the supplier_ledger_id foreign key.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_supplier_ledger_id", "tbl_fin_purchase_return", "supplier_ledger_id");
            // Backs the voucher_id foreign key, including rows where voucher_id is still NULL.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_return_voucher_id", "tbl_fin_purchase_return", "voucher_id");

            // Added last, after its index exists. With Restrict, a ledger set as any company's
            // cogs_ledger_id cannot be deleted until that company points elsewhere or to NULL.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_cogs_ledger_id", "tbl_fin_company", "cogs_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            // The same rule applies to inventory_ledger_id. A ledger named here cannot be deleted
            // while any company refers to it.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_inventory_ledger_id", "tbl_fin_company", "inventory_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because MySQL will not drop an index that still backs a
            // foreign key, so the ledger indexes further down would fail to drop.
            migrationBuilder.DropForeignKey("FK_tbl_fin_company_tbl_fin_ledger_cogs_ledger_id",
                "tbl_fin_company");

            // Dropped before the company indexes, for the same reason as the cogs foreign key
            // above.
            migrationBuilder.DropForeignKey("FK_tbl_fin_company_tbl_fin_ledger_inventory_ledger_id",
                "tbl_fin_company");

            // Item and consumption tables are dropped before their parent documents and cost
            // layers, so no remaining table still references the one being dropped.
            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_return_item");

            // Sales return lines go before tbl_fin_sales_return, whose Id they hold in return_id.
            migrationBuilder.DropTable(
                name: "tbl_fin_sales_return_item");

            // Adjustment lines go before tbl_fin_stock_adjustment.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_adjustment_item");

            // Consumption rows go before tbl_fin_stock_cost_layer, whose Id they hold in layer_id.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_layer_consumption");

            // Transfer lines go before tbl_fin_stock_transfer.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_transfer_item");

            // Dropping this table also removes its six foreign keys and the seven indexes built
            // for it in Up. Down therefore needs no DropForeignKey or DropIndex calls for them,
            // and the tables they point to are left as they were.
            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_return");

            // All rows of this table are lost on Down, and Up recreates it empty.
            migrationBuilder.DropTable(
                name: "tbl_fin_sales_return");

            // Dropped after its lines. Any rows are lost.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_adjustment");

            // Dropped after tbl_fin_stock_layer_consumption. Stored layers and their remaining
            // quantities are lost.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_cost_layer");

            // Last of the new tables, dropped after tbl_fin_stock_transfer_item.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_transfer");

            // These indexes can only go after their foreign keys are gone, and they must go before
            // their columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_cogs_ledger_id",
                table: "tbl_fin_company");

            // Same ordering rule as the cogs index above.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_inventory_ledger_id",
                table: "tbl_fin_company");

            // Dropped only after the index on it is gone. Any ledger id stored here is lost, and
            // Up brings the column back as NULL for every company.
            migrationBuilder.DropColumn(
                name: "cogs_ledger_id",
                table: "tbl_fin_company");

            // As with cogs_ledger_id, running Up again brings this column back as NULL for every
            // company.
            migrationBuilder.DropColumn(
                name: "inventory_ledger_id",
                table: "tbl_fin_company");

            // Dropping this column discards each company's stored valuation method, and running Up
            // again will not restore it.
            migrationBuilder.DropColumn(
                name: "stock_valuation_method",
                table: "tbl_fin_company");
        }
    }
}
