using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FinanceDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260921165802_Masters")]
    /// <inheritdoc />
    public partial class Masters : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys from the surviving user, voucher and company tables go first. MySQL
            // will not drop a referenced table, or an index a foreign key still relies on, while
            // that key exists.
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_company_tbl_fin_ledger_default_customer_ledger_id", table: "tbl_fin_company");
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_user_tbl_fin_branch_branch_id", table: "tbl_fin_user");
            migrationBuilder.DropForeignKey(name: "FK_tbl_fin_voucher_tbl_fin_branch_branch_id", table: "tbl_fin_voucher");
            // Keep this drop order if tables are added. The first group goes before the branch,
            // brand, tax-rate, category, unit and payment-terms tables they may reference.
            migrationBuilder.DropTable("tbl_fin_customer");
            migrationBuilder.DropTable("tbl_fin_godown");
            migrationBuilder.DropTable("tbl_fin_item");
            migrationBuilder.DropTable("tbl_fin_supplier");
            migrationBuilder.DropTable("tbl_fin_branch");
            migrationBuilder.DropTable("tbl_fin_brand");
            migrationBuilder.DropTable("tbl_fin_gst_rate");
            migrationBuilder.DropTable("tbl_fin_item_category");
            migrationBuilder.DropTable("tbl_fin_unit");
            migrationBuilder.DropTable("tbl_fin_payment_terms");
            // These indexes can only go now, after their foreign keys were removed above.
            migrationBuilder.DropIndex(name: "IX_tbl_fin_voucher_branch_id", table: "tbl_fin_voucher");
            migrationBuilder.DropIndex(name: "IX_tbl_fin_user_branch_id", table: "tbl_fin_user");
            migrationBuilder.DropIndex(name: "IX_tbl_fin_company_default_customer_ledger_id", table: "tbl_fin_company");
            // Columns are dropped last, once no key or index depends on them.
            migrationBuilder.DropColumn(name: "branch_id", table: "tbl_fin_user");
            migrationBuilder.DropColumn(name: "default_customer_ledger_id", table: "tbl_fin_company");
        }
    }
}
