using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260923014847_Phase28FixedAssets")]
    public partial class Phase28FixedAssets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because MySQL won't drop the index or column that
            // backs it while the constraint still exists.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_asset_disposal_ledger_id",
                table: "tbl_fin_company");

            // Tables are dropped child first, so entries, disposals and transfers go before the
            // fixed assets, and those go before categories.
            migrationBuilder.DropTable(
                name: "tbl_fin_asset_depreciation_entry");

            migrationBuilder.DropTable(
                name: "tbl_fin_asset_disposal");

            migrationBuilder.DropTable(
                name: "tbl_fin_asset_transfer");

            migrationBuilder.DropTable(
                name: "tbl_fin_fixed_asset");

            migrationBuilder.DropTable(
                name: "tbl_fin_asset_category");

            // The index and column come last, after the foreign key is gone.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_asset_disposal_ledger_id",
                table: "tbl_fin_company");

            migrationBuilder.DropColumn(
                name: "asset_disposal_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
