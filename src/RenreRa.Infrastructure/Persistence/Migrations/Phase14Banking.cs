/*
 * Adds the banking schema on MySQL through EF Core: tables that record payments and receipts, link
 * each to invoices through allocation rows, and track cheques. Its migration id sorts after the
 * one in Masters, so EF Core applies it later. It also relies on tbl_fin_voucher, tbl_fin_ledger,
 * tbl_fin_company and tbl_fin_purchase_invoice already existing. Up extends the company table
 * first, then creates each table with foreign keys after the tables it names, then adds indexes
 * and finally the company's ledger keys. Payment and receipt share one column layout apart from
 * their party ledger, number and date columns. Down removes keys, then tables with children before
 * parents, then the company indexes and columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Metadata;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921181500_Phase14Banking")]
    public partial class Phase14Banking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both pdc ledger columns are nullable, so existing companies get NULL and the foreign
            // keys added at the end of Up accept them. A NULL value is never checked against
            // tbl_fin_ledger.
            migrationBuilder.AddColumn<ulong>(name: "pdc_receivable_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            migrationBuilder.AddColumn<ulong>(name: "pdc_payable_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);
            // MySQL can add a NOT NULL column to a table that already has rows only if each row
            // gets a value. defaultValue "none" fills every existing company, and any later insert
            // that omits the column. varchar(10) limits the stored policy to 10 characters.
            migrationBuilder.AddColumn<string>(name: "credit_limit_policy", table: "tbl_fin_company", type: "varchar(10)", maxLength: 10, nullable: false, defaultValue: "none").Annotation("MySql:CharSet", "utf8mb4");

            // In a payment row, financial_year_id, supplier_ledger_id, payment_mode_id and
            // payment_ledger_id are required, while branch_id, voucher_id and cheque_id are
            // optional; none of them has a foreign key in this migration. payment_number and
            // idempotency_key are longtext with no index, so the database does not check them for
            // duplicates. status is NOT NULL with no default, so each insert must set it.
            migrationBuilder.CreateTable(
                name: "tbl_fin_payment",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    payment_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    payment_date = table.Column<DateOnly>(type: "date", nullable: false),
                    supplier_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    payment_mode_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    payment_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    is_pdc = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    reference_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_date = table.Column<DateOnly>(type: "date", nullable: true),
                    cheque_bank_name = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cheque_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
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
                    table.PrimaryKey("PK_tbl_fin_payment", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Payment mode names are unique per company through the index created below.
            // requires_cheque_details has no default, so every insert must set it.
            migrationBuilder.CreateTable(
                name: "tbl_fin_payment_mode",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    requires_cheque_details = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_payment_mode", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Receipt uses customer_ledger_id, receipt_number and receipt_date where payment uses
            // its supplier and payment columns; every other column matches. Like payment, it
            // declares no foreign keys, so the two tables carry no shared constraint and must be
            // kept in step by hand.
            migrationBuilder.CreateTable(
                name: "tbl_fin_receipt",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    receipt_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    receipt_date = table.Column<DateOnly>(type: "date", nullable: false),
                    customer_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    payment_mode_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    payment_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    is_pdc = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    reference_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_date = table.Column<DateOnly>(type: "date", nullable: true),
                    cheque_bank_name = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cheque_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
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
                    table.PrimaryKey("PK_tbl_fin_receipt", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A receipt allocation row records an amount applied from a receipt to a sales
            // invoice, but no foreign key checks either id here. No unique index covers
            // (receipt_id, sales_invoice_id), so the same pair may appear more than once.
            migrationBuilder.CreateTable(
                name: "tbl_fin_receipt_allocation",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    receipt_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    sales_invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    allocated_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_receipt_allocation", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Cheque foreign keys point to voucher, company and ledger tables that must exist
            // before this runs. is_pdc has a database default of false, so an insert that omits it
            // stores 0. source_type and source_id are not a foreign key, so the database does not
            // check that the source row exists. cheque_number holds at most 30 characters and
            // bank_name at most 120.
            migrationBuilder.CreateTable(
                name: "tbl_fin_cheque",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    direction = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_number = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    cheque_date = table.Column<DateOnly>(type: "date", nullable: false),
                    bank_name = table.Column<string>(type: "varchar(120)", maxLength: 120, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    party_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    is_pdc = table.Column<bool>(type: "tinyint(1)", nullable: false, defaultValue: false),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    source_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    source_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    clearing_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_cheque", x => x.Id);
                    // clearing_voucher_id is nullable, and a NULL value is not checked. Restrict
                    // blocks deleting a voucher while any cheque names it as its clearing voucher.
                    table.ForeignKey("FK_tbl_fin_cheque_tbl_fin_voucher_clearing_voucher_id", x => x.clearing_voucher_id, "tbl_fin_voucher", "Id", onDelete: ReferentialAction.Restrict);
                    // With Restrict, neither a company nor a party ledger can be deleted while any
                    // cheque refers to it.
                    table.ForeignKey("FK_tbl_fin_cheque_tbl_fin_company_company_id", x => x.company_id, "tbl_fin_company", "Id", onDelete: ReferentialAction.Restrict);
                    table.ForeignKey("FK_tbl_fin_cheque_tbl_fin_ledger_party_ledger_id", x => x.party_ledger_id, "tbl_fin_ledger", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This table is created after tbl_fin_payment because its payment_id foreign key needs
            // that table in place. With Restrict, a payment cannot be deleted until its allocation
            // rows are.
            migrationBuilder.CreateTable(
                name: "tbl_fin_payment_allocation",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    payment_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    purchase_invoice_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    allocated_amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_payment_allocation", x => x.Id);
                    table.ForeignKey("FK_tbl_fin_payment_allocation_tbl_fin_payment_payment_id", x => x.payment_id, "tbl_fin_payment", "Id", onDelete: ReferentialAction.Restrict);
                    // The constraint name is cut to 64 characters, MySQL's identifier limit, and
                    // ends in "~". Spelled out it would be 29 + 1 + 24 + 1 + 19 = 74 characters,
                    // so any later drop or rename must use this exact cut name.
                    table.ForeignKey("FK_tbl_fin_payment_allocation_tbl_fin_purchase_invoice_purchase~", x => x.purchase_invoice_id, "tbl_fin_purchase_invoice", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This index backs the clearing_voucher_id foreign key, which MySQL requires to be
            // indexed.
            migrationBuilder.CreateIndex("IX_tbl_fin_cheque_clearing_voucher_id", "tbl_fin_cheque", "clearing_voucher_id");
            // This composite index is non-unique. Because company_id is its leftmost column, it
            // also serves the company_id foreign key, and it speeds filters such as one company's
            // incoming cheques with a given status.
            migrationBuilder.CreateIndex("IX_tbl_fin_cheque_company_id_direction_status", "tbl_fin_cheque", new[] { "company_id", "direction", "status" });
            migrationBuilder.CreateIndex("IX_tbl_fin_cheque_party_ledger_id", "tbl_fin_cheque", "party_ledger_id");
            // This index finds cheques by the row that produced them. It is non-unique, so one
            // source may have several cheques.
            migrationBuilder.CreateIndex("IX_tbl_fin_cheque_source_type_source_id", "tbl_fin_cheque", new[] { "source_type", "source_id" });
            // These two indexes back the pdc ledger foreign keys added next, so each key has an
            // index to use.
            migrationBuilder.CreateIndex("IX_tbl_fin_company_pdc_payable_ledger_id", "tbl_fin_company", "pdc_payable_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_company_pdc_receivable_ledger_id", "tbl_fin_company", "pdc_receivable_ledger_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_payment_allocation_payment_id", "tbl_fin_payment_allocation", "payment_id");
            migrationBuilder.CreateIndex("IX_tbl_fin_payment_allocation_purchase_invoice_id", "tbl_fin_payment_allocation", "purchase_invoice_id");
            // payment_mode is the only table in this migration with a unique index: a mode name
            // may repeat across companies but not within one.
            migrationBuilder.CreateIndex("IX_tbl_fin_payment_mode_company_id_name", "tbl_fin_payment_mode", new[] { "company_id", "name" }, unique: true);

            // These keys are added last, after their columns and indexes exist. With Restrict, a
            // ledger cannot be deleted while any company still uses it as its pdc payable or
            // receivable ledger.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_pdc_payable_ledger_id", "tbl_fin_company", "pdc_payable_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_pdc_receivable_ledger_id", "tbl_fin_company", "pdc_receivable_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first: MySQL will not drop the pdc ledger columns or their indexes
            // while a constraint still uses them.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_pdc_payable_ledger_id",
                table: "tbl_fin_company");

            // Only the two company keys need an explicit drop. The cheque and allocation keys, and
            // the indexes built on those tables, are removed along with their tables below.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_pdc_receivable_ledger_id",
                table: "tbl_fin_company");

            // Allocation tables are dropped before payment and receipt, which they likely
            // reference, so no foreign key blocks a drop.
            migrationBuilder.DropTable(
                name: "tbl_fin_payment_allocation");

            // This table has no key to receipt in this migration, so MySQL does not force its
            // position, but it must still go before tbl_fin_receipt if such a key is ever added.
            migrationBuilder.DropTable(
                name: "tbl_fin_receipt_allocation");

            // This is safe only after payment_allocation is gone, because that table's Restrict
            // key points here and MySQL refuses to drop a referenced table.
            migrationBuilder.DropTable(
                name: "tbl_fin_payment");

            // Every recorded receipt, with its cheque details, number and idempotency key, is lost
            // here. Running Up again recreates the table empty.
            migrationBuilder.DropTable(
                name: "tbl_fin_receipt");

            // Cheque is dropped after payment and receipt, and payment mode last, so child tables
            // go before the tables they point to.
            migrationBuilder.DropTable(
                name: "tbl_fin_cheque");

            // No foreign key in this migration points at payment mode, and payment and receipt
            // only store its id. Dropping it discards every company's list of modes.
            migrationBuilder.DropTable(
                name: "tbl_fin_payment_mode");

            // Indexes are dropped before their columns, after the foreign keys that needed them
            // are gone.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_pdc_payable_ledger_id",
                table: "tbl_fin_company");

            // These indexes can be dropped only now, because the foreign keys dropped at the start
            // of Down still needed them.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_pdc_receivable_ledger_id",
                table: "tbl_fin_company");

            // credit_limit_policy has no index or key, so it could be dropped at any point in
            // Down; each company's stored policy is discarded.
            migrationBuilder.DropColumn(
                name: "credit_limit_policy",
                table: "tbl_fin_company");

            // The pdc ledger columns come last, after their keys and indexes are gone. Each
            // company's choices are lost, and reapplying Up restores both columns as NULL.
            migrationBuilder.DropColumn(
                name: "pdc_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "pdc_receivable_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
