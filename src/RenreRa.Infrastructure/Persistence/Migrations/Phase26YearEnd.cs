/*
 * Extends the finance schema for year-end work. Up adds nullable reopen-audit columns to financial
 * years and a nullable retained-earnings ledger reference to companies. It creates a period-lock
 * table tied to company, financial year and users, then adds indexes and foreign keys. Down undoes
 * these steps in roughly reverse order. Foreign keys are dropped before the indexes on their
 * columns, because MySQL will not drop an index that a foreign key still relies on.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to FinanceDbContext. EF Core sorts migrations
    /// by their id string, so the id's prefix decides where this one runs relative to the others.
    /// </summary>
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260923011623_Phase26YearEnd")]
    public class Phase26YearEnd : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing financial-year rows simply get NULL and no default is needed.
            // datetime(6) stores microseconds.
            migrationBuilder.AddColumn<DateTime>(
                name: "reopened_at",
                table: "tbl_fin_financial_year",
                type: "datetime(6)",
                nullable: true);

            // Nullable with no default. The foreign key that gives it meaning is added only at the
            // end of Up, once the column and its index exist.
            migrationBuilder.AddColumn<ulong>(
                name: "reopened_by",
                table: "tbl_fin_financial_year",
                type: "bigint unsigned",
                nullable: true);

            // Nullable, so companies that already exist stay valid without a ledger chosen.
            migrationBuilder.AddColumn<ulong>(
                name: "retained_earnings_ledger_id",
                table: "tbl_fin_company",
                type: "bigint unsigned",
                nullable: true);

            // locked_by is required but locked_at is nullable, so a row can name who locked it
            // without a timestamp. is_active defaults to true, so inserts that omit it create an
            // active lock.
            migrationBuilder.CreateTable(
                name: "tbl_fin_period_lock",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    period_start = table.Column<DateOnly>(type: "date", nullable: false),
                    period_end = table.Column<DateOnly>(type: "date", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false, defaultValue: true),
                    locked_by = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    locked_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    unlocked_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    unlocked_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // Restrict on these links means deleting a company, financial year or locking
                    // user fails while any lock row references it.
                    table.PrimaryKey("PK_tbl_fin_period_lock", x => x.Id);
                    table.ForeignKey("FK_tbl_fin_period_lock_tbl_fin_company_company_id", x => x.company_id, "tbl_fin_company", "Id", onDelete: ReferentialAction.Restrict);
                    table.ForeignKey("FK_tbl_fin_period_lock_tbl_fin_financial_year_financial_year_id", x => x.financial_year_id, "tbl_fin_financial_year", "Id", onDelete: ReferentialAction.Restrict);
                    table.ForeignKey("FK_tbl_fin_period_lock_tbl_fin_user_locked_by", x => x.locked_by, "tbl_fin_user", "Id", onDelete: ReferentialAction.Restrict);
                    // SetNull here means deleting the user who unlocked a period clears
                    // unlocked_by, and the lock row itself survives.
                    table.ForeignKey("FK_tbl_fin_period_lock_tbl_fin_user_unlocked_by", x => x.unlocked_by, "tbl_fin_user", "Id", onDelete: ReferentialAction.SetNull);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_financial_year_reopened_by",
                table: "tbl_fin_financial_year",
                column: "reopened_by");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_company_retained_earnings_ledger_id",
                table: "tbl_fin_company",
                column: "retained_earnings_ledger_id");

            // The columns run company_id, is_active, period_start, period_end. This suits searches
            // for one company's active locks that then filter on period dates. The name ends in
            // "~" because it was cut to fit MySQL's 64-character identifier limit.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_period_lock_company_id_is_active_period_start_period~",
                table: "tbl_fin_period_lock",
                columns: new[] { "company_id", "is_active", "period_start", "period_end" });

            // company_id needs no index of its own, since it leads the composite index above. The
            // other foreign-key columns get single-column indexes.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_period_lock_financial_year_id",
                table: "tbl_fin_period_lock",
                column: "financial_year_id");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_period_lock_locked_by",
                table: "tbl_fin_period_lock",
                column: "locked_by");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_period_lock_unlocked_by",
                table: "tbl_fin_period_lock",
                column: "unlocked_by");

            // Restrict means a ledger cannot be deleted while any company names it as its
            // retained-earnings ledger.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_retained_earnings_ledger_id",
                table: "tbl_fin_company",
                column: "retained_earnings_ledger_id",
                principalTable: "tbl_fin_ledger",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_financial_year_tbl_fin_user_reopened_by",
                table: "tbl_fin_financial_year",
                column: "reopened_by",
                principalTable: "tbl_fin_user",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <summary>
        /// Dropping tbl_fin_period_lock also removes its own indexes and foreign keys, so only the
        /// ones on the altered tables are dropped one by one.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_retained_earnings_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_financial_year_tbl_fin_user_reopened_by",
                table: "tbl_fin_financial_year");

            migrationBuilder.DropTable(
                name: "tbl_fin_period_lock");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_financial_year_reopened_by",
                table: "tbl_fin_financial_year");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_retained_earnings_ledger_id",
                table: "tbl_fin_company");

            // Dropping these columns deletes any reopen history already stored, and running Up
            // again does not restore it.
            migrationBuilder.DropColumn(
                name: "reopened_at",
                table: "tbl_fin_financial_year");

            migrationBuilder.DropColumn(
                name: "reopened_by",
                table: "tbl_fin_financial_year");

            migrationBuilder.DropColumn(
                name: "retained_earnings_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
