using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921164500_AccountingCore")]
    public partial class AccountingCore : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_entry");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_sequence");

            migrationBuilder.DropTable(
                name: "tbl_fin_cost_centre");

            migrationBuilder.DropTable(
                name: "tbl_fin_ledger");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher");

            migrationBuilder.DropTable(
                name: "tbl_fin_account_group");

            migrationBuilder.DropTable(
                name: "tbl_fin_financial_year");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_type");

            migrationBuilder.DropTable(
                name: "tbl_fin_company");
        }
    }
}
