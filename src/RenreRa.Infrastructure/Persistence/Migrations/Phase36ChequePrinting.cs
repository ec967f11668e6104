/*
 * Creates the MySQL table that stores one cheque print layout per bank ledger: page positions for
 * the date, payee, amount in words, amount in figures and account-payee mark, plus the cheque's
 * width and height in millimetres. The second line of the amount in words has only a y value; the
 * table stores no separate x for it. Up builds the table, links each row to a ledger and then adds
 * a unique index on that link. Down drops the table, discarding every stored layout.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using RenreRa.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260923065852_Phase36ChequePrinting")]
    public partial class Phase36ChequePrinting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every position and cheque size is decimal(6,2): up to four digits before
            // the point and two after, so the largest value is 9999.99 and a third decimal place
            // is rounded on save. All are required, so a new layout must supply every field.
            migrationBuilder.CreateTable(
                name: "tbl_fin_cheque_print_config",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    bank_ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    date_x = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    date_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    payee_x = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    payee_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    amount_words_x = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    amount_words_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    amount_words_line2_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    amount_figures_x = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    amount_figures_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    ac_payee_x = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    ac_payee_y = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    cheque_width_mm = table.Column<decimal>(type: "decimal(6,2)", nullable: false),
                    cheque_height_mm = table.Column<decimal>(type: "decimal(6,2)", nullable: false)
                },
                constraints: table =>
                {
                    // Id is filled by MySQL as an auto-increment identity column, so inserts leave
                    // it unset and read back the generated value.
                    table.PrimaryKey("PK_tbl_fin_cheque_print_config", x => x.Id);
                    // Each layout must point at an existing tbl_fin_ledger row. Deleting a ledger
                    // also deletes its layout through the cascade, so no layout is left pointing
                    // at a missing ledger.
                    table.ForeignKey(
                        name: "FK_tbl_fin_cheque_print_config_tbl_fin_ledger_bank_ledger_id",
                        column: x => x.bank_ledger_id,
                        principalTable: "tbl_fin_ledger",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The unique index allows at most one layout per ledger, so inserting a second row for
            // the same bank_ledger_id fails. It also serves lookups of a layout by ledger.
            migrationBuilder.CreateIndex(
                name: "IX_tbl_fin_cheque_print_config_bank_ledger_id",
                table: "tbl_fin_cheque_print_config",
                column: "bank_ledger_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its index and foreign key along with it, so no separate
            // drop calls are needed.
            migrationBuilder.DropTable(
                name: "tbl_fin_cheque_print_config");
        }
    }
}
