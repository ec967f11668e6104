using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Metadata;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921181500_Phase14Banking")]
    public partial class Phase14Banking : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first: MySQL will not drop the pdc ledger columns or their indexes
            // while a constraint still uses them.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_pdc_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_pdc_receivable_ledger_id",
                table: "tbl_fin_company");

            // Allocation tables are dropped before payment and receipt, which they likely
            // reference, so no foreign key blocks a drop.
            migrationBuilder.DropTable(
                name: "tbl_fin_payment_allocation");

            migrationBuilder.DropTable(
                name: "tbl_fin_receipt_allocation");

            migrationBuilder.DropTable(
                name: "tbl_fin_payment");

            migrationBuilder.DropTable(
                name: "tbl_fin_receipt");

            // Cheque is dropped after payment and receipt, and payment mode last, so child tables
            // go before the tables they point to.
            migrationBuilder.DropTable(
                name: "tbl_fin_cheque");

            migrationBuilder.DropTable(
                name: "tbl_fin_payment_mode");

            // Indexes are dropped before their columns, after the foreign keys that needed them
            // are gone.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_pdc_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_pdc_receivable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "credit_limit_policy",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "pdc_payable_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "pdc_receivable_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
