using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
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
        /// <summary>
        /// Down reverses this migration's schema change: it removes the invoice, invoice item and
        /// stock ledger tables and strips the added godown, ledger and policy columns from
        /// tbl_fin_company. Any data in those tables and columns is lost when it runs.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys from tbl_fin_company go first. MySQL will not drop an index that a
            // foreign key still uses, and it will not drop a referenced column either.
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

            // Item tables are dropped before their parent invoice tables so that no remaining
            // table still references a table being removed.
            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_invoice_item");

            migrationBuilder.DropTable(
                name: "tbl_fin_sales_invoice_item");

            // The stock ledger is dropped before both invoice tables. If it holds keys into them,
            // the invoices can only go after it.
            migrationBuilder.DropTable(
                name: "tbl_fin_stock_ledger");

            migrationBuilder.DropTable(
                name: "tbl_fin_purchase_invoice");

            migrationBuilder.DropTable(
                name: "tbl_fin_sales_invoice");

            // These indexes back the company foreign keys dropped above. They can only be removed
            // now that those keys are gone, and they must be removed before their columns.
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

            // Columns come last, once no key or index on tbl_fin_company depends on them.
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

            // negative_stock_policy had no key or index, so it is a plain column drop. It is
            // listed here only because the drops run in name order.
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
