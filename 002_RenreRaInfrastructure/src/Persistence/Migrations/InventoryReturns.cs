#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921174500_InventoryReturns")]
    public partial class InventoryReturns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because MySQL will not drop an index that still backs a
            // foreign key, so the ledger indexes further down would fail to drop.
            migrationBuilder.DropForeignKey("FK_tbl_fin_company_tbl_fin_ledger_cogs_ledger_id",
                "tbl_fin_company");

            migrationBuilder.DropForeignKey("FK_tbl_fin_company_tbl_fin_ledger_inventory_ledger_id",
                "tbl_fin_company");

            // Item and consumption tables are dropped before their parent documents and cost
            // layers, so no remaining table still references the one being dropped.
            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_return_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_sales_return_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_adjustment_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_layer_consumption");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_transfer_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_return");

            migrationBuilder.DropTable(
                name: "tbl_fin_sales_return");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_adjustment");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_cost_layer");

            migrationBuilder.DropTable(
                name: "tbl_fin_stock_transfer");

            // These indexes can only go after their foreign keys are gone, and they must go before
            // their columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_cogs_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_inventory_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "cogs_ledger_id",
                table: "tbl_fin_company");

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
