/*
 * Adds a parent link that lets cost centres form a hierarchy, and tables for journal templates
 * that repeat on a schedule plus a log of their runs. Up adds the nullable parent column, creates
 * both tables, then indexes the column and adds a foreign key from the cost centre table to
 * itself. Down removes that constraint, drops the run table before its parent table, then drops
 * the index and the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921194500_Phase20JournalExtras")]
    public partial class Phase20JournalExtras : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A null value marks a top-level cost centre, so every existing row starts at the top
            // level. Once the foreign key below exists, any non-null value must be the Id of a row
            // in this same table.
            migrationBuilder.AddColumn<ulong>(name: "parent_cost_centre_id", table: "tbl_fin_cost_centre", type: "bigint unsigned", nullable: true);

            // Each row holds a schedule: a frequency of at most 20 characters, a required start
            // date and next_run_date, and an optional end_date. The template entries are kept as a
            // JSON string in template_entries_json, auto_post and is_active are tinyint(1) flags,
            // and last_generated_date stays null until the first generation.
            migrationBuilder.CreateTable(
                name: "tbl_fin_recurring_journal",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    frequency = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    start_date = table.Column<DateOnly>(type: "date", nullable: false),
                    end_date = table.Column<DateOnly>(type: "date", nullable: true),
                    next_run_date = table.Column<DateOnly>(type: "date", nullable: false),
                    template_entries_json = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    auto_post = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    last_generated_date = table.Column<DateOnly>(type: "date", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_recurring_journal", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each run row records one run date for a recurring journal. voucher_id is nullable,
            // so a run can be logged without a voucher attached.
            migrationBuilder.CreateTable(
                name: "tbl_fin_recurring_journal_run",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    recurring_journal_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    run_date = table.Column<DateOnly>(type: "date", nullable: false),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_recurring_journal_run", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateIndex("IX_tbl_fin_cost_centre_parent_cost_centre_id", "tbl_fin_cost_centre", "parent_cost_centre_id");

            // With Restrict, a cost centre that is still another centre's parent cannot be
            // deleted; its children must be re-parented or removed first.
            migrationBuilder.AddForeignKey("FK_tbl_fin_cost_centre_tbl_fin_cost_centre_parent_cost_centre_id", "tbl_fin_cost_centre", "parent_cost_centre_id", "tbl_fin_cost_centre", principalColumn: "Id", onDelete: ReferentialAction.Restrict);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The self-referencing foreign key goes first, since MySQL will not drop an index that
            // still backs a foreign key, and the parent column cannot be removed while the
            // constraint uses it.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_cost_centre_tbl_fin_cost_centre_parent_cost_centre_id",
                table: "tbl_fin_cost_centre");

            // Run history is dropped before its parent recurring journal table, so no remaining
            // foreign key blocks the drop.
            migrationBuilder.DropTable(
                name: "tbl_fin_recurring_journal_run");

            migrationBuilder.DropTable(
                name: "tbl_fin_recurring_journal");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_cost_centre_parent_cost_centre_id",
                table: "tbl_fin_cost_centre");

            // Dropping the column discards every stored parent link, so rolling forward again
            // leaves all cost centres at the top level.
            migrationBuilder.DropColumn(
                name: "parent_cost_centre_id",
                table: "tbl_fin_cost_centre");
        }
    }
}
