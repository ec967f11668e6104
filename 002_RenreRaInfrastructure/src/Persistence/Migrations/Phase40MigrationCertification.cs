#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    public partial class Phase40MigrationCertification : Migration
    {
        /// <summary>
        /// Rollback drops the certification table outright; any rows recorded in it are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("tbl_fin_migration_certification");
        }
    }
}
