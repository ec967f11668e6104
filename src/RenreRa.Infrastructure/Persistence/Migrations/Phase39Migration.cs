/*
 * Records which import batch created sales and purchase invoices, ledger opening balances, ledgers
 * and items, and adds a per-company link to a ledger. Up first adds the nullable link columns and
 * creates the batch and row tables, then indexes them, and only then adds the foreign keys that
 * point into the new batch table, because those keys need their target table to exist. Down undoes
 * this in reverse order: foreign keys first, then the two new tables, then the indexes, then the
 * columns. Each key or index name in Down has to match the exact string used in Up, including the
 * shortened names that end in a tilde.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(RenreRa.Infrastructure.Persistence.FinanceDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260924123021_Phase39Migration")]
    public partial class Phase39Migration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The new column is nullable, so rows that already exist stay valid and simply read
            // NULL, meaning no batch. The same holds for the four tables that follow.
            migrationBuilder.AddColumn<ulong>(
                name: "migration_batch_id",
                table: "tbl_fin_sales_invoice",
                type: "bigint unsigned",
                nullable: true);

            migrationBuilder.AddColumn<ulong>(
                name: "migration_batch_id",
                table: "tbl_fin_purchase_invoice",
                type: "bigint unsigned",
                nullable: true);

            migrationBuilder.AddColumn<ulong>(
                name: "migration_batch_id",
                table: "tbl_fin_ledger_opening_balance",
                type: "bigint unsigned",
                nullable: true);

            migrationBuilder.AddColumn<ulong>(
                name: "migration_batch_id",
                table: "tbl_fin_ledger",
                type: "bigint unsigned",
                nullable: true);

            migrationBuilder.AddColumn<ulong>(
                name: "migration_batch_id",
                table: "tbl_fin_item",
                type: "bigint unsigned",
                nullable: true);

            // This column sits on the company table but points to a ledger, through the foreign
            // key added near the end of Up. It is nullable, so a company with no such ledger set
            // keeps NULL.
            migrationBuilder.AddColumn<ulong>(
                name: "migration_opening_balance_ledger_id",
                table: "tbl_fin_company",
                type: "bigint unsigned",
                nullable: true);

            // Each batch belongs to one company and one financial year. The string columns status
            // and source_system start at "pending" and "csv" when no value is given.
            // The four row counters default to zero, so a new batch reads as empty until rows are
            // counted.
            migrationBuilder.CreateTable(
                name: "tbl_fin_migration_batch",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    entity_type = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    source_system = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: false, defaultValue: "csv")
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    file_hash = table.Column<string>(type: "char(64)", fixedLength: true, maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    mapping = table.Column<string>(type: "json", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    raw_data = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(15)", maxLength: 15, nullable: false, defaultValue: "pending")
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    total_records = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    successful_records = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    failed_records = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    warning_records = table.Column<uint>(type: "int unsigned", nullable: false, defaultValue: 0u),
                    started_at = table.Column<System.DateTime>(type: "datetime(6)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP(6)"),
                    completed_at = table.Column<System.DateTime>(type: "datetime(6)", nullable: true),
                    rolled_back_at = table.Column<System.DateTime>(type: "datetime(6)", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true)
                },
                constraints: table =>
                {
                    // Id is an auto-increment identity, so batches get their numbers from the
                    // database and callers do not supply them.
                    table.PrimaryKey("PK_tbl_fin_migration_batch", x => x.Id);
                    // Restrict means a company cannot be deleted while any batch still refers to
                    // it. Those batches must be removed first.
                    table.ForeignKey(
                        name: "FK_tbl_fin_migration_batch_tbl_fin_company_company_id",
                        column: x => x.company_id,
                        principalTable: "tbl_fin_company",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    // The key name is shortened to fit the identifier length limit. The key is not
                    // dropped by name in Down, because it goes away with the table.
                    table.ForeignKey(
                        name: "FK_tbl_fin_migration_batch_tbl_fin_financial_year_financial_yea~",
                        column: x => x.financial_year_id,
                        principalTable: "tbl_fin_financial_year",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                    // SetNull keeps a batch when its creating user is deleted and clears
                    // created_by instead. That is why created_by, unlike company_id and
                    // financial_year_id, is nullable.
                    table.ForeignKey(
                        name: "FK_tbl_fin_migration_batch_tbl_fin_user_created_by",
                        column: x => x.created_by,
                        principalTable: "tbl_fin_user",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each row keeps its source record in raw_data, which cannot be null. match_status
            // and validation_status start at "pending". The validation_status column holds at most 10
            // characters, unlike the batch status which holds 15.
            migrationBuilder.CreateTable(
                name: "tbl_fin_migration_row",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.MySqlValueGenerationStrategy.IdentityColumn),
                    batch_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    row_no = table.Column<uint>(type: "int unsigned", nullable: false),
                    raw_data = table.Column<string>(type: "json", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    match_status = table.Column<string>(type: "varchar(15)", maxLength: 15, nullable: false, defaultValue: "pending")
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    matched_entity_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    validation_status = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false, defaultValue: "pending")
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    errors = table.Column<string>(type: "json", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    warnings = table.Column<string>(type: "json", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    committed_entity_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    committed_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<System.DateTime>(type: "datetime(6)", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP(6)")
                },
                constraints: table =>
                {
                    // The row table uses its own identity key. row_no, not Id, gives a row's
                    // position within its batch.
                    table.PrimaryKey("PK_tbl_fin_migration_row", x => x.Id);
                    // Cascade deletes every row of a batch when the batch is deleted. The records
                    // the batch created in other tables are not deleted; their foreign keys
                    // further down only clear their migration_batch_id.
                    table.ForeignKey(
                        name: "FK_tbl_fin_migration_row_tbl_fin_migration_batch_batch_id",
                        column: x => x.batch_id,
                        principalTable: "tbl_fin_migration_batch",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The indexes on the five migration_batch_id columns let all records of one batch be
            // found without scanning each table. They also back the foreign keys added afterwards.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_sales_invoice_migration_batch_id",
                table: "tbl_fin_sales_invoice",
                column: "migration_batch_id");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_purchase_invoice_migration_batch_id",
                table: "tbl_fin_purchase_invoice",
                column: "migration_batch_id");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_ledger_opening_balance_migration_batch_id",
                table: "tbl_fin_ledger_opening_balance",
                column: "migration_batch_id");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_ledger_migration_batch_id",
                table: "tbl_fin_ledger",
                column: "migration_batch_id");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_item_migration_batch_id",
                table: "tbl_fin_item",
                column: "migration_batch_id");

            // This index backs the company-to-ledger foreign key added below.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_company_migration_opening_balance_ledger_id",
                table: "tbl_fin_company",
                column: "migration_opening_balance_ledger_id");

            // This unique index stops the same file, by hash, from being loaded twice for one
            // company and entity type. For example, a second batch with company 7, entity_type
            // "ledger" and the same hash is rejected. It allows the same file for another entity
            // type. Because MySQL lets several NULLs into a unique index, batches with no
            // file_hash are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_migration_batch_company_id_entity_type_file_hash",
                table: "tbl_fin_migration_batch",
                columns: new[] { "company_id", "entity_type", "file_hash" },
                unique: true);

            // No separate index on company_id is created, because the unique index above starts
            // with company_id and so already serves that foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_migration_batch_created_by",
                table: "tbl_fin_migration_batch",
                column: "created_by");

            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_migration_batch_financial_year_id",
                table: "tbl_fin_migration_batch",
                column: "financial_year_id");

            // This index is not unique, so two rows of one batch may share a row_no. Its leading
            // batch_id column also backs the cascade key to the batch table.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_migration_row_batch_id_row_no",
                table: "tbl_fin_migration_row",
                columns: new[] { "batch_id", "row_no" });

            // Restrict blocks deleting a ledger while any company still names it in
            // migration_opening_balance_ledger_id. The column must be cleared first.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_migration_opening_balance_led~",
                table: "tbl_fin_company",
                column: "migration_opening_balance_ledger_id",
                principalTable: "tbl_fin_ledger",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

            // With SetNull, deleting a batch keeps the items it imported and sets their
            // migration_batch_id to NULL. For example, deleting batch 12 leaves its items in
            // place, now unlinked, while the cascade removes batch 12's rows.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_item_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_item",
                column: "migration_batch_id",
                principalTable: "tbl_fin_migration_batch",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);

            // Ledgers follow the same SetNull rule. Deleting a batch keeps its ledgers but drops
            // their link to it.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_ledger_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_ledger",
                column: "migration_batch_id",
                principalTable: "tbl_fin_migration_batch",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);

            // Opening balances follow the same SetNull rule, so deleting a batch leaves the
            // balances in place with no batch link.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_ledger_opening_balance_tbl_fin_migration_batch_migra~",
                table: "tbl_fin_ledger_opening_balance",
                column: "migration_batch_id",
                principalTable: "tbl_fin_migration_batch",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);

            // Purchase invoices follow the same SetNull rule when their batch is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_purchase_invoice_tbl_fin_migration_batch_migration_b~",
                table: "tbl_fin_purchase_invoice",
                column: "migration_batch_id",
                principalTable: "tbl_fin_migration_batch",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);

            // Sales invoices follow the same SetNull rule. This is the last of the keys that need
            // tbl_fin_migration_batch to exist, which is why all of them come after its
            // CreateTable.
            migrationBuilder.AddForeignKey(
                name: "FK_tbl_fin_sales_invoice_tbl_fin_migration_batch_migration_batc~",
                table: "tbl_fin_sales_invoice",
                column: "migration_batch_id",
                principalTable: "tbl_fin_migration_batch",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first. MySQL refuses to drop tbl_fin_migration_batch while
            // other tables still reference it, and refuses to drop an index that a foreign key
            // still relies on.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_company_tbl_fin_ledger_migration_opening_balance_led~",
                table: "tbl_fin_company");

            // The next five drops remove every foreign key into the batch table, so the DropTable
            // calls below can succeed.
            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_item_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_item");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_ledger_tbl_fin_migration_batch_migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_ledger_opening_balance_tbl_fin_migration_batch_migra~",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_purchase_invoice_tbl_fin_migration_batch_migration_b~",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropForeignKey(
                name: "FK_tbl_fin_sales_invoice_tbl_fin_migration_batch_migration_batc~",
                table: "tbl_fin_sales_invoice");

            // The row table goes before the batch table, because its cascade key points at the
            // batch table. Dropping the batch table first would fail. All staged rows and their
            // errors and warnings are lost here.
            migrationBuilder.DropTable(
                name: "tbl_fin_migration_row");

            // Dropping the batch table also removes its own keys to company, financial year and
            // user, and its indexes. That is why none of them are dropped by name.
            migrationBuilder.DropTable(
                name: "tbl_fin_migration_batch");

            // The link-column indexes are dropped only after their foreign keys are gone. With
            // those keys still in place, MySQL would refuse to drop an index that backs one.
            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_sales_invoice_migration_batch_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_purchase_invoice_migration_batch_id",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_ledger_opening_balance_migration_batch_id",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_ledger_migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_item_migration_batch_id",
                table: "tbl_fin_item");

            migrationBuilder.DropIndex(
                name: "IX_tbl_fin_company_migration_opening_balance_ledger_id",
                table: "tbl_fin_company");

            // Dropping these columns discards every stored batch link. Applying Up again brings
            // the columns back as NULL, not with the old values.
            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_sales_invoice");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_purchase_invoice");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_ledger");

            migrationBuilder.DropColumn(
                name: "migration_batch_id",
                table: "tbl_fin_item");

            // The company link column is dropped last. Its foreign key and index were already
            // removed above, so nothing still depends on it.
            migrationBuilder.DropColumn(
                name: "migration_opening_balance_ledger_id",
                table: "tbl_fin_company");
        }
    }
}
