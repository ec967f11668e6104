/*
 * Adds storage for importing bank statement rows and matching them to vouchers, plus a
 * company-level bank charges ledger link. Up creates a per-company import mapping table that
 * records which source fields hold the date, description, amounts and optional extras. It also
 * creates a statement line table that holds each imported row with its match state, then indexes
 * and constrains the new company column. Down drops the foreign key first, then both tables, then
 * the index and the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921191500_Phase18BankReconciliation")]
    public partial class Phase18BankReconciliation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing companies remain valid. The foreign key added at the end of Up
            // limits it to existing tbl_fin_ledger rows.
            migrationBuilder.AddColumn<ulong>(name: "bank_charges_ledger_id", table: "tbl_fin_company", type: "bigint unsigned", nullable: true);

            // bank_ledger_id is nullable, so a mapping can be saved for a company without tying it
            // to one bank ledger. The date, description, debit and credit field names are
            // required, while value date, reference and balance may be null.
            migrationBuilder.CreateTable(
                name: "tbl_fin_bank_import_mapping",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    bank_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    date_col = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    description_col = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    debit_col = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    credit_col = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    value_date_col = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reference_col = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    balance_col = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_bank_import_mapping", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Debit and credit are separate non-null decimal(15,2) columns, and balance is
            // nullable. status and match_confidence are strings of at most 20 characters, and
            // matched_voucher_id stays null until a line is matched.
            migrationBuilder.CreateTable(
                name: "tbl_fin_bank_statement_line",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    bank_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    import_batch = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    txn_date = table.Column<DateOnly>(type: "date", nullable: false),
                    value_date = table.Column<DateOnly>(type: "date", nullable: true),
                    description = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reference = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    debit = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    credit = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    balance = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    match_confidence = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    matched_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    imported_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_bank_statement_line", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This unique key over ledger, date, reference, debit, credit and balance rejects a
            // second import of an identical line into the same bank ledger, and reference is
            // varchar(150) so it can be part of the key. MySQL treats NULLs as distinct in unique
            // indexes, so lines whose balance is null never collide on this key. The name ends in
            // a tilde because it was shortened to fit MySQL's 64-character identifier limit.
            migrationBuilder.CreateIndex("IX_tbl_fin_bank_statement_line_bank_ledger_id_txn_date_referenc~", "tbl_fin_bank_statement_line", new[] { "bank_ledger_id", "txn_date", "reference", "debit", "credit", "balance" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_company_bank_charges_ledger_id", "tbl_fin_company", "bank_charges_ledger_id");

            // With Restrict, a ledger still chosen as a company's bank charges ledger cannot be
            // deleted.
            migrationBuilder.AddForeignKey("FK_tbl_fin_company_tbl_fin_ledger_bank_charges_ledger_id", "tbl_fin_company", "bank_charges_ledger_id", "tbl_fin_ledger", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first: MySQL will not drop the index backing a foreign key,
            // and the column cannot be dropped while the constraint references it.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_bank_charges_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropTable(
                name: "tbl_fin_bank_import_mapping");

            // Dropping a table removes its indexes with it, including the unique statement line
            // key, so that key needs no separate DropIndex.
            migrationBuilder.DropTable(
                name: "tbl_fin_bank_statement_line");

            // The index is dropped before its column.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_bank_charges_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "bank_charges_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
