/*
 * Creates storage for database backup and restore: a configuration table, a log of backup runs,
 * and a log of restore runs. Each restore run points back at the backup being restored and,
 * optionally, at a safety backup. Both links use foreign keys with a restrict rule, so Up creates
 * backup runs before restore runs and Down drops restore runs before backup runs. Both run tables
 * record status, error text, timing and the user who started the run.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260924090000_Phase37BackupRestore")]
    public partial class Phase37BackupRestore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is tinyint unsigned with no identity strategy, so the caller supplies the key,
            // and it is limited to 0 through 255. retention_count and alert_stale_hours are
            // unsigned, so they cannot hold negative values.
            migrationBuilder.CreateTable(
                name: "tbl_fin_backup_config",
                columns: table => new
                {
                    Id = table.Column<byte>(type: "tinyint unsigned", nullable: false),
                    schedule_frequency = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    retention_count = table.Column<uint>(type: "int unsigned", nullable: false),
                    backup_dir = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    encryption_enabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    alert_stale_hours = table.Column<uint>(type: "int unsigned", nullable: false),
                    updated_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // The caller-supplied tinyint Id is the only key; there are no foreign keys or
                    // indexes.
                    table.PrimaryKey("PK_tbl_fin_backup_config", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // One row per backup attempt. File path, size and checksum are nullable, so a row is
            // valid with only its type, trigger, status, start time and validation status set.
            // validation_status is separate from status, so the result of validating a backup is
            // stored apart from whether the run finished. duration_ms is int unsigned and caps at
            // 4294967295 ms, about 49.7 days.
            migrationBuilder.CreateTable(
                name: "tbl_fin_backup_run",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    backup_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    trigger_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    file_path = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    file_size = table.Column<long>(type: "bigint", nullable: true),
                    checksum_sha256 = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    encrypted = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    error_message = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    duration_ms = table.Column<uint>(type: "int unsigned", nullable: true),
                    started_at = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    completed_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    validation_status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    validation_detail = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    validated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true)
                },
                constraints: table =>
                {
                    // Identity primary key; restore runs refer to this Id through two foreign
                    // keys.
                    table.PrimaryKey("PK_tbl_fin_backup_run", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // backup_run_id is required, so every restore names its source backup.
            // safety_backup_run_id is nullable, so a restore can run without a linked safety
            // backup. confirmation_text is nullable longtext.
            migrationBuilder.CreateTable(
                name: "tbl_fin_restore_run",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    backup_run_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    target = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    safety_backup_run_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    error_message = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    duration_ms = table.Column<uint>(type: "int unsigned", nullable: true),
                    confirmation_text = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    completed_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    started_at = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true)
                },
                constraints: table =>
                {
                    // Identity primary key, followed by two foreign keys into the same backup-run
                    // table.
                    table.PrimaryKey("PK_tbl_fin_restore_run", x => x.Id);
                    // Restrict stops a backup run from being deleted while any restore still names
                    // it as its source.
                    table.ForeignKey("FK_tbl_fin_restore_run_tbl_fin_backup_run_backup_run_id", x => x.backup_run_id, "tbl_fin_backup_run", "Id", onDelete: ReferentialAction.Restrict);
                    // Second link into the same table. Restrict also protects a backup run used as
                    // a safety backup, so deleting old runs fails for any run still referenced
                    // either way.
                    table.ForeignKey("FK_tbl_fin_restore_run_tbl_fin_backup_run_safety_backup_run_id", x => x.safety_backup_run_id, "tbl_fin_backup_run", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Indexes the source-backup column, so restores of a given backup can be found without
            // a table scan.
            migrationBuilder.CreateIndex("IX_tbl_fin_restore_run_backup_run_id", "tbl_fin_restore_run", "backup_run_id");
            // Same for the safety-backup column.
            migrationBuilder.CreateIndex("IX_tbl_fin_restore_run_safety_backup_run_id", "tbl_fin_restore_run", "safety_backup_run_id");
        }
        /// <summary>
        /// Rolling back deletes these three tables and every row they hold, so backup settings and
        /// run history cannot be recovered.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The config table has no foreign keys in either direction, so its place in this
            // sequence does not matter.
            migrationBuilder.DropTable(
                name: "tbl_fin_backup_config");

            // Restore runs must go before backup runs, because both of their foreign keys point at
            // tbl_fin_backup_run.
            migrationBuilder.DropTable(
                name: "tbl_fin_restore_run");

            // Dropped last, once no restore run references it.
            migrationBuilder.DropTable(
                name: "tbl_fin_backup_run");
        }
    }
}
