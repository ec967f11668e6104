/*
 * Sets up the access-control schema on MySQL: Up creates the audit log, permissions, roles, the
 * role-to-permission link table and users, and Down drops all five. Every table uses an
 * auto-increment bigint unsigned Id as its primary key. Link columns such as role_id,
 * permission_id and user_id are plain bigint columns with no database constraint in this
 * migration, so the schema does not check that the referenced rows exist. The only uniqueness
 * rules are the two indexes on user email and username. EF Core applies migrations in ID order, so
 * this one runs before AccountingCore, whose tbl_fin_company.created_by references tbl_fin_user.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Users, roles, permissions and the audit log. Later migrations point foreign keys at tbl_fin_user.
    /// </summary>
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921163000_AccessControl")]
    public partial class AccessControl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Makes utf8mb4 the database default so text can hold any Unicode character, including
            // four-byte ones; each table and string column below also repeats the annotation.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // Nullable company_id, user_id and entity_id let the log keep a row whose action has
            // no company, user or single entity behind it; only action, entity_type and created_at
            // must always be set.
            migrationBuilder.CreateTable(
                name: "tbl_fin_audit_log",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    user_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    action = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    entity_type = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    entity_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    old_data = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    new_data = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    ip_address = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    user_agent = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Id is filled by MySQL AUTO_INCREMENT on insert because of the IdentityColumn
                    // strategy, so inserts leave it unset.
                    table.PrimaryKey("PK_tbl_fin_audit_log", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Nothing here makes name unique, so the database accepts two permissions with the
            // same name and module.
            migrationBuilder.CreateTable(
                name: "tbl_fin_permission",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    module = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    description = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_permission", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Unlike the audit log, created_at and updated_at here may be null, so an insert can
            // leave them unset.
            migrationBuilder.CreateTable(
                name: "tbl_fin_role",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    slug = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    description = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    is_system = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_role", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Rows are keyed by their own Id rather than by role_id and permission_id, so the
            // schema lets the same role and permission pair be stored more than once.
            migrationBuilder.CreateTable(
                name: "tbl_fin_role_permission",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    role_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    permission_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_role_permission", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // username and email are varchar(150) rather than longtext because MySQL cannot put a
            // full unique index on a longtext column; at four bytes per utf8mb4 character, 150
            // characters need 600 bytes of key.
            migrationBuilder.CreateTable(
                name: "tbl_fin_user",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    uuid = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    username = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    email = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    full_name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    password_hash = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    security_stamp = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    role_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    is_system = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    must_change_password = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    failed_login_attempts = table.Column<uint>(type: "int unsigned", nullable: false),
                    locked_until = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    last_login_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    last_login_ip = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    updated_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    deleted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    // The two unique indexes come after CreateTable because they need the table
                    // and its bounded columns to exist.
                    table.PrimaryKey("PK_tbl_fin_user", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The index covers every row, including rows whose deleted_at is set, so a user marked
            // deleted still holds its email and a new insert with that email fails with a
            // duplicate key error.
            migrationBuilder.CreateIndex("IX_tbl_fin_user_email", "tbl_fin_user", "email", unique: true);
            // Same rule as email: a username stays taken for as long as any row carries it.
            migrationBuilder.CreateIndex("IX_tbl_fin_user_username", "tbl_fin_user", "username", unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EF Core reverts later migrations first, so AccountingCore's foreign key from
            // tbl_fin_company to tbl_fin_user is already gone by the time this runs.
            migrationBuilder.DropTable(
                name: "tbl_fin_audit_log");

            migrationBuilder.DropTable(
                name: "tbl_fin_role_permission");

            // tbl_fin_role_permission is dropped just before this, so no link rows remain when the
            // permissions go.
            migrationBuilder.DropTable(
                name: "tbl_fin_permission");

            // Dropping the table also removes its email and username unique indexes, so no
            // separate DropIndex call is needed.
            migrationBuilder.DropTable(
                name: "tbl_fin_user");

            // No foreign keys join these five tables, so placing roles last is not required by any
            // constraint shown here.
            migrationBuilder.DropTable(
                name: "tbl_fin_role");
        }
    }
}
