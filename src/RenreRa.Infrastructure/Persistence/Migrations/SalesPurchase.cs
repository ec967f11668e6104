/*
 * Adds sales, purchase and stock-movement tables for FinanceDbContext, and gives each company row
 * default posting ledgers, a default godown and a negative-stock policy. Up first widens
 * tbl_fin_company with nullable reference columns, then creates five tables, then indexes the new
 * company columns, and last ties them to tbl_fin_ledger and tbl_fin_godown with restricting
 * foreign keys. Of the new tables, only the purchase invoice lines carry foreign keys, so the
 * purchase header table has to exist before its line table is created. Down undoes the work in an
 * order MySQL accepts: foreign keys, then tables, then indexes, then columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921171946_SalesPurchase")]
    public partial class SalesPurchase : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every company reference column added here is nullable, so existing company rows get
            // NULL and the restricting foreign keys at the end of Up can be created without any
            // backfill. MySQL does not check a foreign key whose column holds NULL, so a company
            // with no ledger chosen stays valid.
            migrationBuilder.AddColumn<ulong>(name: "sales_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "purchase_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // Output and input ledgers come in CGST, SGST and IGST sets of three. Each set matches
            // the three separate tax total columns kept on both invoice tables below.
            migrationBuilder.AddColumn<ulong>(name: "output_cgst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "output_sgst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "output_igst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "input_cgst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "input_sgst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "input_igst_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // Nine of the ten new reference columns point at tbl_fin_ledger. The round-off ledger
            // sits beside the round_off amount column that each invoice header stores.
            migrationBuilder.AddColumn<ulong>(name: "round_off_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // The one reference column that points at tbl_fin_godown instead of tbl_fin_ledger.
            // Its foreign key is added with the ledger ones at the end of Up.
            migrationBuilder.AddColumn<ulong>(name: "default_godown_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // The only non-nullable column added to the company table. The database default
            // "block" fills it for every existing row as the column is added, and for any later
            // insert that omits it. varchar(10) caps the value at ten characters; a longer word is
            // rejected or cut, depending on the server's SQL mode.
            migrationBuilder.AddColumn<string>(name: "negative_stock_policy", table: "tbl_fin_company", type: "varchar(10)", maxLength: 10, nullable: false, defaultValue: "block").Annotation("MySql:CharSet", "utf8mb4");

            // One row per sales invoice line. invoice_id, item_id, unit_id and gst_rate_id are
            // plain columns with no foreign keys or indexes here. Unlike
            // tbl_fin_purchase_invoice_item, none of the rate or amount columns has a database
            // default, so every insert must supply them. qty uses decimal(15,3), holding up to 12
            // digits before the point and 3 after, such as 2.500. Money columns use decimal(15,2),
            // with up to 13 digits before the point. Tax rates use decimal(5,2), so 9.00 fits and
            // 999.99 is the largest. hsn_sac is longtext here but varchar(10) on the purchase line
            // table.
            migrationBuilder.CreateTable(
                name: "tbl_fin_sales_invoice_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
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
                    // The auto-increment Id is this table's only key. The database does not
                    // enforce that an invoice's line_no values are unique; keeping them in order
                    // is left to the code that writes the rows.
                    table.PrimaryKey("PK_tbl_fin_sales_invoice_item", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Journal of stock movements: each row records a quantity of one item coming in
            // (qty_in) or going out (qty_out) for a company, with an optional godown. Both
            // quantity columns are non-null, so a one-sided movement stores 0.000 on the other
            // side. Summing qty_in minus qty_out per item gives a running balance; for example,
            // rows of 10.000 in and 3.500 out leave 6.500. reference_type plus reference_id can
            // name a source row in any table, so neither column has a foreign key. txn_type is
            // required and has no default.
            migrationBuilder.CreateTable(
                name: "tbl_fin_stock_ledger",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    txn_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    qty_in = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    qty_out = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    reference_type = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reference_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    txn_date = table.Column<DateOnly>(type: "date", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Only the auto-increment Id is keyed. company_id, item_id and godown_id carry
                    // no foreign key or index, so queries filtering on them scan the table.
                    table.PrimaryKey("PK_tbl_fin_stock_ledger", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Header of a purchase invoice; its lines live in tbl_fin_purchase_invoice_item, whose
            // invoice_id references this table's Id. The header keeps both its own invoice_number
            // (longtext) and the supplier's supplier_invoice_number. The latter is capped at 150
            // characters, and that cap lets it take part in the plain unique index created below,
            // because MySQL indexes longtext only with a prefix length. status is required with no
            // default. The posted_* and cancelled_* pairs and the voucher ids start as NULL.
            migrationBuilder.CreateTable(
                name: "tbl_fin_purchase_invoice",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    invoice_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    supplier_invoice_number = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    invoice_date = table.Column<DateOnly>(type: "date", nullable: false),
                    supplier_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    supplier_gstin = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    place_of_supply_state_code = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    payment_term_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    due_date = table.Column<DateOnly>(type: "date", nullable: true),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    subtotal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    taxable_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    cgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    sgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    igst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    round_off = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    grand_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    amount_paid = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    payment_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    payment_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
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
                    // This Id is the target of the purchase line foreign key, which uses Restrict.
                    // A header that still has lines cannot be deleted until those lines are
                    // removed.
                    table.PrimaryKey("PK_tbl_fin_purchase_invoice", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Header of a sales invoice. It has the same layout as the purchase header, with a
            // customer ledger in place of the supplier, amount_received in place of amount_paid
            // and receipt_voucher_id in place of payment_voucher_id. It has no supplier invoice
            // number and no unique index, so two sales invoices may share an invoice_number as far
            // as the database is concerned.
            migrationBuilder.CreateTable(
                name: "tbl_fin_sales_invoice",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    invoice_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    invoice_date = table.Column<DateOnly>(type: "date", nullable: false),
                    customer_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    customer_gstin = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    place_of_supply_state_code = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    payment_term_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    due_date = table.Column<DateOnly>(type: "date", nullable: true),
                    godown_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    subtotal = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    taxable_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    cgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    sgst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    igst_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    round_off = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    grand_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    amount_received = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    payment_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    receipt_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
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
                    // Keyed only by Id. Its line table holds invoice_id without a foreign key, so
                    // deleting a sales header does not check for or touch its lines.
                    table.PrimaryKey("PK_tbl_fin_sales_invoice", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Created after tbl_fin_purchase_invoice because its invoice_id foreign key needs the
            // referenced table to exist. Discount and all tax columns default to 0, so an INSERT
            // that omits them stores 0.00. For example, a line taxed only at IGST 18% can give
            // igst_rate 18.00 and igst_amount, and the CGST and SGST fields fall back to zero.
            // qty, rate, taxable_value and line_total have no default and must always be given.
            migrationBuilder.CreateTable(
                name: "tbl_fin_purchase_invoice_item",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    line_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    item_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    hsn_sac = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    qty = table.Column<decimal>(type: "decimal(15,3)", precision: 15, scale: 3, nullable: false),
                    unit_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    rate = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    discount_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    taxable_value = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    gst_rate_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m),
                    sgst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m),
                    igst_rate = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m),
                    cgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    sgst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    igst_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false, defaultValue: 0m),
                    line_total = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // Auto-increment Id is the only key; the four foreign keys below only
                    // restrict, so none of them creates or deletes rows here.
                    table.PrimaryKey("PK_tbl_fin_purchase_invoice_item", x => x.Id);
                    // gst_rate_id is nullable, so a line may carry no rate reference. When it is
                    // set, the rate must exist in tbl_fin_gst_rate, and Restrict blocks deleting a
                    // rate that any line still uses.
                    table.ForeignKey("FK_tbl_fin_purchase_invoice_item_tbl_fin_gst_rate_gst_rate_id", x => x.gst_rate_id, "tbl_fin_gst_rate", "Id", onDelete: ReferentialAction.Restrict);
                    // Every line must name an existing item; deleting an item that appears on any
                    // purchase line fails.
                    table.ForeignKey("FK_tbl_fin_purchase_invoice_item_tbl_fin_item_item_id", x => x.item_id, "tbl_fin_item", "Id", onDelete: ReferentialAction.Restrict);
                    // The constraint name is cut to MySQL's 64-character identifier limit and
                    // marked with "~". Any code that drops this key by name must use the cut form.
                    table.ForeignKey("FK_tbl_fin_purchase_invoice_item_tbl_fin_purchase_invoice_invoi~", x => x.invoice_id, "tbl_fin_purchase_invoice", "Id", onDelete: ReferentialAction.Restrict);
                    // Each line must reference an existing unit, and a unit in use cannot be
                    // deleted while such lines remain.
                    table.ForeignKey("FK_tbl_fin_purchase_invoice_item_tbl_fin_unit_unit_id", x => x.unit_id, "tbl_fin_unit", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Indexes on the ten new company columns are created before the foreign keys below.
            // MySQL then uses these indexes for those keys instead of creating its own, and their
            // explicit names are what Down drops.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_default_godown_id", "tbl_fin_company", "default_godown_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_input_cgst_ledger_id", "tbl_fin_company", "input_cgst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_input_igst_ledger_id", "tbl_fin_company", "input_igst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_input_sgst_ledger_id", "tbl_fin_company", "input_sgst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_output_cgst_ledger_id", "tbl_fin_company", "output_cgst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_output_igst_ledger_id", "tbl_fin_company", "output_igst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_output_sgst_ledger_id", "tbl_fin_company", "output_sgst_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_purchase_ledger_id", "tbl_fin_company", "purchase_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_round_off_ledger_id", "tbl_fin_company", "round_off_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_sales_ledger_id", "tbl_fin_company", "sales_ledger_id");
            // A supplier cannot have two purchase invoices with the same supplier_invoice_number:
            // inserting ledger 7 with "INV-1" twice fails on the second insert. MySQL unique
            // indexes allow repeated NULLs, so any number of invoices for ledger 7 may leave
            // supplier_invoice_number NULL. The index name is cut to 64 characters with "~".
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_invoice_supplier_ledger_id_supplier_invoice~", "tbl_fin_purchase_invoice", new[] { "supplier_ledger_id", "supplier_invoice_number" }, unique: true);
            // These are lookup indexes for the four foreign-key columns of the purchase line
            // table. The one on invoice_id serves loading all lines of one invoice.
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_invoice_item_gst_rate_id", "tbl_fin_purchase_invoice_item", "gst_rate_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_invoice_item_invoice_id", "tbl_fin_purchase_invoice_item", "invoice_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_invoice_item_item_id", "tbl_fin_purchase_invoice_item", "item_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_purchase_invoice_item_unit_id", "tbl_fin_purchase_invoice_item", "unit_id");

            // Foreign keys are added only after their columns and indexes exist. All ten use
            // Restrict, so deleting a godown or ledger that any company row still names fails
            // rather than clearing or cascading. Rows holding NULL are never checked.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_godown_default_godown_id", "tbl_fin_company", "default_godown_id", "tbl_fin_godown", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_input_cgst_ledger_id", "tbl_fin_company", "input_cgst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_input_igst_ledger_id", "tbl_fin_company", "input_igst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_input_sgst_ledger_id", "tbl_fin_company", "input_sgst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_output_cgst_ledger_id", "tbl_fin_company", "output_cgst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_output_igst_ledger_id", "tbl_fin_company", "output_igst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_output_sgst_ledger_id", "tbl_fin_company", "output_sgst_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_purchase_ledger_id", "tbl_fin_company", "purchase_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_round_off_ledger_id", "tbl_fin_company", "round_off_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_sales_ledger_id", "tbl_fin_company", "sales_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <summary>
        /// Reverses Up. Foreign keys go first because MySQL will not drop an index a foreign key
        /// still needs. All rows in the five dropped tables and all values in the dropped company
        /// columns are lost, and rerunning Up does not bring them back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each name here must match the one given in Up exactly, or the drop fails and the
            // rest of Down does not run.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_godown_default_godown_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_input_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_input_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_input_sgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_output_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_output_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_output_sgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_purchase_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_round_off_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_sales_ledger_id",
                table: "tbl_fin_company");

            // The purchase line table is dropped before tbl_fin_purchase_invoice because its
            // foreign key references that table, and MySQL refuses to drop a table still
            // referenced by another table's foreign key. Dropping a table removes its own keys and
            // indexes too, so the purchase line foreign keys and the unique supplier index need no
            // separate drop.
            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_invoice_item");

            // The sales line, stock and sales header tables have no foreign keys in either
            // direction, so their place in this sequence does not matter.
            migrationBuilder.DropTable(
                name: "tbl_fin_sales_invoice_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_ledger");

            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_invoice");

            migrationBuilder.DropTable(
                name: "tbl_fin_sales_invoice");

            // Company indexes are dropped only now, after their foreign keys are gone, since MySQL
            // rejects dropping an index that a foreign key relies on.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_default_godown_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_input_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_input_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_input_sgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_output_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_output_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_output_sgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_purchase_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_round_off_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_sales_ledger_id",
                table: "tbl_fin_company");

            // Columns go last, after the indexes on them. Each company's chosen default ledgers
            // and godown are lost.
            migrationBuilder.DropColumn(
                name: "default_godown_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "input_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "input_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "input_sgst_ledger_id",
                table: "tbl_fin_company");

            // negative_stock_policy has no index or foreign key, so it can be dropped directly.
            // Running Up again restores it as "block" for every company, whatever policy was
            // stored before.
            migrationBuilder.DropColumn(
                name: "negative_stock_policy",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "output_cgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "output_igst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "output_sgst_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "purchase_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "round_off_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "sales_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
