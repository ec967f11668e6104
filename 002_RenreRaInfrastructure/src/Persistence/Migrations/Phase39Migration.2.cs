using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924123021_Phase39Migration")]
    public partial class Phase39Migration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first: the batch table cannot be dropped while other tables still
            // reference it, and MySQL will not drop an index that a foreign key still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_migration_opening_balance_led~",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_item_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_item");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_ledger_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_ledger_opening_balance_tbl_fin_migration_batch_migra~",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_purchase_invoice_tbl_fin_migration_batch_migration_b~",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_sales_invoice_tbl_fin_migration_batch_migration_batc~",
                table: "tbl_fin_sales_invoice");

            // Rows are dropped before batches, so the batch table has no dependent table left when
            // it is removed.
            migrationBuilder.DropTable(
                name: "tbl_fin_migration_row");

            migrationBuilder.DropTable(
                name: "tbl_fin_migration_batch");

            // These indexes can only go after their foreign keys above, and must go before their
            // columns below.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_sales_invoice_migration_batch_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_purchase_invoice_migration_batch_id",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_ledger_opening_balance_migration_batch_id",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_ledger_migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_item_migration_batch_id",
                table: "tbl_fin_item");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_migration_opening_balance_ledger_id",
                table: "tbl_fin_company");

            // Dropping these columns permanently loses each record's batch link. A later Up cannot
            // restore it.
            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_item");

            // Names ending in "~" above are shortened forms that fit MySQL's 64-character
            // identifier limit. They must match the database exactly.
            migrationBuilder.DropColumn(
                name: "migration_opening_balance_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
