using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924120103_Phase38Licensing")]
    public partial class Phase38Licensing : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MySQL refuses to drop a table that another table still references by foreign key, so
            // referencing tables must come before the tables they point to in this sequence.
            migrationBuilder.DropTable(
                name: "tbl_fin_edition_feature");

            migrationBuilder.DropTable(
                name: "tbl_fin_license_event");

            migrationBuilder.DropTable(
                name: "tbl_fin_license_server_key");

            migrationBuilder.DropTable(
                name: "tbl_fin_license");

            migrationBuilder.DropTable(
                name: "tbl_fin_installation");
        }
    }
}
