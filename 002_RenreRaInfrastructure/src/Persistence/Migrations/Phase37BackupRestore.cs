using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924090000_Phase37BackupRestore")]
    public partial class Phase37BackupRestore : Migration
    {
        /// <summary>
        /// Rolling back deletes these three tables and every row they hold, so backup settings and
        /// run history cannot be recovered.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "tbl_fin_backup_config");

            migrationBuilder.DropTable(
                name: "tbl_fin_restore_run");

            migrationBuilder.DropTable(
                name: "tbl_fin_backup_run");
        }
    }
}
