#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Metadata;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924150000_Phase40MigrationCertification")]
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
