using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921191500_Phase18BankReconciliation")]
    public partial class Phase18BankReconciliation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first: MySQL will not drop the index backing a foreign key,
            // and the column cannot be dropped while the constraint references it.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_bank_charges_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropTable(
                name: "tbl_fin_bank_import_mapping");

            migrationBuilder.DropTable(
                name: "tbl_fin_bank_statement_line");

            // The index is dropped before its column.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_bank_charges_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "bank_charges_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
