using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921194500_Phase20JournalExtras")]
    public partial class Phase20JournalExtras : Migration
    {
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

            migrationBuilder.DropColumn(
                name: "parent_cost_centre_id",
                table: "tbl_fin_cost_centre");
        }
    }
}
