/*
 * Extends the finance ledger table with bank details by adding three columns in Up and dropping
 * the same three in Down, against the FinanceDbContext model. Existing rows keep their data, with
 * null in the two text columns and false in the flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Phase 4.2 — Ledger bank-identity columns: account type, branch and a
    /// default-bank flag on each ledger.
    /// AddColumn only — ADDITIVE, no data rewritten.
    /// </summary>
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260925011906_Phase42LedgerBankDetails")]
    public partial class Phase42LedgerBankDetails : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with a null default, so existing ledgers need no backfill. The utf8mb4
            // annotation sets the MySQL character set for this column.
            migrationBuilder.AddColumn<string>(
                name: "bank_account_type",
                table: "tbl_fin_ledger",
                type: "varchar(20)",
                maxLength: 20,
                nullable: true,
                defaultValue: null)
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.AddColumn<string>(
                name: "bank_branch",
                table: "tbl_fin_ledger",
                type: "varchar(120)",
                maxLength: 120,
                nullable: true,
                defaultValue: null)
                .Annotation("MySql:CharSet", "utf8mb4");

            // Because the column is non-nullable, the false default is what lets MySQL add it to
            // existing rows, so no existing ledger starts flagged as default bank.
            migrationBuilder.AddColumn<bool>(
                name: "is_default_bank",
                table: "tbl_fin_ledger",
                type: "tinyint(1)",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these columns, so any account type, branch or default-bank values
            // stored since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "bank_account_type",
                table: "tbl_fin_ledger");

            migrationBuilder.DropColumn(
                name: "bank_branch",
                table: "tbl_fin_ledger");

            migrationBuilder.DropColumn(
                name: "is_default_bank",
                table: "tbl_fin_ledger");
        }
    }
}
