/*
 * Adds a nullable JSON column for ageing buckets to the company table on upgrade, with the utf8mb4
 * character set annotation, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260922134913_Phase22OutstandingExtras")]
    public partial class Phase22OutstandingExtras : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so companies without custom ageing buckets keep the default ones.
            migrationBuilder.AddColumn<string>(
                name: "ageing_buckets",
                table: "tbl_fin_company",
                type: "json",
                nullable: true)
                .Annotation("MySql:CharSet", "utf8mb4");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any bucket definitions companies have stored; running
            // Up again brings back an empty column, not the data.
            migrationBuilder.DropColumn(
                name: "ageing_buckets",
                table: "tbl_fin_company");
        }
    }
}
