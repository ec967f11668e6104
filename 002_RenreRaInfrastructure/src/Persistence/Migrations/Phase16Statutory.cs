using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921184500_Phase16Statutory")]
    public partial class Phase16Statutory : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first: MySQL refuses to drop an index that still backs a foreign
            // key, and these constraints point at tables and columns removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_tds_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_sales_invoice_tbl_fin_tcs_category_tcs_category_id",
                table: "tbl_fin_sales_invoice");

            // Collection and deduction tables are dropped before the category and section tables,
            // since they reference those rows and the parent drop would fail while the references
            // remain.
            migrationBuilder.DropTable(
                name: "tbl_fin_tcs_collection");

            migrationBuilder.DropTable(
                name: "tbl_fin_tds_deduction");

            migrationBuilder.DropTable(
                name: "tbl_fin_tcs_category");

            migrationBuilder.DropTable(
                name: "tbl_fin_tds_section");

            // These indexes can only be dropped after their foreign keys are gone, and they must
            // go before their columns.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_sales_invoice_tcs_category_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_tds_payable_ledger_id",
                table: "tbl_fin_company");

            // Dropping these columns discards any stored amounts and links; rolling forward again
            // restores the columns empty.
            migrationBuilder.DropColumn(
                name: "tcs_amount",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "tcs_category_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "tcs_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "tds_payable_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
