/*
 * Creates the MySQL table that holds certification records for source systems, with at most one
 * row per source system. Each row carries its status, error and warning counts, JSON
 * reconciliation and limitation data, and an optional reference to the user who ran the test. Up
 * builds the table with its key, foreign key and two indexes, and Down removes all of it.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Metadata;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924150000_Phase40MigrationCertification")]
    public partial class Phase40MigrationCertification : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is an auto-increment identity. errors_count and warnings_count default to 0, so
            // an insert that omits them still satisfies NOT NULL. created_at is filled by the
            // server with microsecond precision when no value is given. The JSON and text columns
            // are nullable and may be left empty until a test runs.
            migrationBuilder.CreateTable(
                name: "tbl_fin_migration_certification",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    source_system = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    support_level = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    certification_status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    test_dataset_description = table.Column<string>(type: "text", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reconciliation_result = table.Column<string>(type: "json", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    migration_duration_ms = table.Column<uint>(type: "int unsigned", nullable: true),
                    errors_count = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    warnings_count = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    known_limitations = table.Column<string>(type: "json", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    data_loss_assessment = table.Column<string>(type: "text", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP(6)"),
                    tested_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    tested_by = table.Column<ulong>(type: "bigint unsigned", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_migration_certification", x => x.Id);
                    // SetNull means deleting the referenced user keeps the certification row and
                    // clears tested_by. The delete is neither cascaded to this row nor blocked,
                    // which works because tested_by is nullable.
                    table.ForeignKey("FK_tbl_fin_migration_certification_tbl_fin_user_tested_by", x => x.tested_by, "tbl_fin_user", "Id", onDelete: ReferentialAction.SetNull);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This unique index allows at most one row per source_system value, so a second insert
            // with the same value fails.
            migrationBuilder.CreateIndex("IX_tbl_fin_migration_certification_source_system", "tbl_fin_migration_certification", "source_system", unique: true);
            // This non-unique index serves lookups by tester and the foreign key check on
            // tested_by.
            migrationBuilder.CreateIndex("IX_tbl_fin_migration_certification_tested_by", "tbl_fin_migration_certification", "tested_by");
        }
        /// <summary>
        /// Rollback drops the certification table outright; any rows recorded in it are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and foreign key, so no separate drop
            // steps are needed.
            migrationBuilder.DropTable("tbl_fin_migration_certification");
        }
    }
}
