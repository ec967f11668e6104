/*
 * Creates the licensing schema: an edition-to-feature switch table, an installation table keyed by
 * GUID, a store of keys fetched from a license server, the license record itself, and an event log
 * per license. A license may point at an installation through a restrict foreign key, so an
 * installation cannot be deleted while a license references it. Events hang off their license with
 * cascade delete, so deleting a license takes its events with it. Up creates the tables that are
 * referenced before the tables that reference them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Maps an edition to a feature key with an on/off flag. feature_key is longtext, and
            // no unique index on edition and feature_key is declared.
            migrationBuilder.CreateTable(
                name: "tbl_fin_edition_feature",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    edition = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    feature_key = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    enabled = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // The identity primary key is the only constraint.
                    table.PrimaryKey("PK_tbl_fin_edition_feature", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Ids are GUIDs stored as char(36) with ascii_general_ci, so the 36-character text
            // form takes one byte per character and compares case-insensitively. device_id is
            // nullable.
            migrationBuilder.CreateTable(
                name: "tbl_fin_installation",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    device_id = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Id has no identity strategy, so the application supplies the GUID on insert.
                    table.PrimaryKey("PK_tbl_fin_installation", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // key_id is a caller-chosen string of up to 50 characters. fetched_at defaults to
            // CURRENT_TIMESTAMP(3), so an insert that leaves it out gets the server time to the
            // millisecond.
            migrationBuilder.CreateTable(
                name: "tbl_fin_license_server_key",
                columns: table => new
                {
                    key_id = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    algorithm = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    public_key = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    fetched_at = table.Column<DateTime>(type: "datetime(3)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP(3)")
                },
                constraints: table =>
                {
                    // The primary key is the string key_id, so inserting a key_id that already
                    // exists fails.
                    table.PrimaryKey("PK_tbl_fin_license_server_key", x => x.key_id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // license_key holds the full key as text, and license_key_hash is a fixed 64-character
            // column with a unique index, so lookups can use the hash instead of the unindexed
            // text. With defaults for edition, status and grace_period_days, a row inserted with
            // only key, hash and start_date becomes a pending trial with a 7-day grace period. The
            // created_at default CURRENT_TIMESTAMP has no fractional precision, so default values
            // end in .000000.
            migrationBuilder.CreateTable(
                name: "tbl_fin_license",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    license_key = table.Column<string>(type: "text", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    license_key_hash = table.Column<string>(type: "char(64)", fixedLength: true, maxLength: 64, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    edition = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false, defaultValue: "trial").Annotation("MySql:CharSet", "utf8mb4"),
                    raw_edition = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    product = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false, defaultValue: "WelterenPro Finance").Annotation("MySql:CharSet", "utf8mb4"),
                    customer_code = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    start_date = table.Column<DateOnly>(type: "date", nullable: false),
                    expiry_date = table.Column<DateOnly>(type: "date", nullable: true),
                    installation_id = table.Column<Guid>(type: "char(36)", nullable: true, collation: "ascii_general_ci"),
                    server_license_id = table.Column<string>(type: "varchar(60)", maxLength: 60, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    activation_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    key_id = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    signed_payload = table.Column<string>(type: "json", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    signature = table.Column<string>(type: "text", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(15)", maxLength: 15, nullable: false, defaultValue: "pending").Annotation("MySql:CharSet", "utf8mb4"),
                    suspended_reason = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    revoked_reason = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    activated_at = table.Column<DateTime>(type: "datetime(3)", nullable: true),
                    grace_period_days = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 7u),
                    last_validated_at = table.Column<DateTime>(type: "datetime(3)", nullable: true),
                    last_server_contact_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    last_server_error = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // Identity primary key; events refer to it with cascade delete.
                    table.PrimaryKey("PK_tbl_fin_license", x => x.Id);
                    // installation_id is nullable, so a license can exist before it is tied to an
                    // installation. Restrict blocks deleting an installation that any license
                    // still references.
                    table.ForeignKey("FK_tbl_fin_license_tbl_fin_installation_installation_id", x => x.installation_id, "tbl_fin_installation", "Id", onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Append-style log per license. detail is free-form JSON, and created_at defaults to
            // the server time when left out.
            migrationBuilder.CreateTable(
                name: "tbl_fin_license_event",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    license_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    event_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    detail = table.Column<string>(type: "json", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // Identity primary key for each event.
                    table.PrimaryKey("PK_tbl_fin_license_event", x => x.Id);
                    // Cascade delete: removing a license row also removes all its events, unlike
                    // the restrict rule toward installations.
                    table.ForeignKey("FK_tbl_fin_license_event_tbl_fin_license_license_id", x => x.license_id, "tbl_fin_license", "Id", onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Backs the installation foreign key.
            migrationBuilder.CreateIndex("IX_tbl_fin_license_installation_id", "tbl_fin_license", "installation_id");
            // Unique on the hash, so the same key cannot be stored twice; a second insert with an
            // equal hash fails.
            migrationBuilder.CreateIndex("IX_tbl_fin_license_license_key_hash", "tbl_fin_license", "license_key_hash", unique: true);
            // Speeds up event lookups by license and backs the cascade foreign key.
            migrationBuilder.CreateIndex("IX_tbl_fin_license_event_license_id", "tbl_fin_license_event", "license_id");
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MySQL refuses to drop a table that another table still references by foreign key, so
            // referencing tables must come before the tables they point to in this sequence.
            migrationBuilder.DropTable(
                name: "tbl_fin_edition_feature");

            // Events reference licenses, so they are dropped before tbl_fin_license.
            migrationBuilder.DropTable(
                name: "tbl_fin_license_event");

            // The server key table has no foreign keys in either direction, so it can be dropped
            // at any point.
            migrationBuilder.DropTable(
                name: "tbl_fin_license_server_key");

            // The license table is dropped after its events and before the installation table it
            // references.
            migrationBuilder.DropTable(
                name: "tbl_fin_license");

            // Dropped last, once no license row refers to it.
            migrationBuilder.DropTable(
                name: "tbl_fin_installation");
        }
    }
}
