using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921164500_AccountingCore")]
    public partial class AccountingCore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "tbl_fin_account_group",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    parent_group_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    nature = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    affects_pl = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_system = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_account_group", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_cost_centre",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_cost_centre", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_voucher_entry",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    voucher_date = table.Column<DateOnly>(type: "date", nullable: false),
                    line_no = table.Column<short>(type: "smallint", nullable: false),
                    ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    entry_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    cost_centre_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_voucher_entry", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_voucher_type",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    code = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    prefix = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    number_width = table.Column<uint>(type: "int unsigned", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_voucher_type", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_voucher",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    voucher_type_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    voucher_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    voucher_date = table.Column<DateOnly>(type: "date", nullable: false),
                    reference_number = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    narration = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    status = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    total_debit = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    total_credit = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    idempotency_key = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    reversal_of_voucher_id = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    posted_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    posted_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancelled_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    cancel_reason = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_voucher", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_financial_year",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    code = table.Column<string>(type: "longtext", nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    start_date = table.Column<DateOnly>(type: "date", nullable: false),
                    end_date = table.Column<DateOnly>(type: "date", nullable: false),
                    is_closed = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    closed_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    closed_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_financial_year", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_company",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    legal_name = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    gstin = table.Column<string>(type: "varchar(15)", maxLength: 15, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    pan = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    address = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    city = table.Column<string>(type: "varchar(80)", maxLength: 80, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    state = table.Column<string>(type: "varchar(80)", maxLength: 80, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    state_code = table.Column<string>(type: "varchar(2)", maxLength: 2, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    pincode = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    country = table.Column<string>(type: "varchar(60)", maxLength: 60, nullable: false, defaultValue: "India").Annotation("MySql:CharSet", "utf8mb4"),
                    phone = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    email = table.Column<string>(type: "varchar(120)", maxLength: 120, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    logo_path = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    invoice_terms = table.Column<string>(type: "text", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    invoice_footer_note = table.Column<string>(type: "varchar(255)", maxLength: 255, nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    fy_start_month = table.Column<byte>(type: "tinyint unsigned", nullable: false, defaultValue: (byte)4),
                    is_locked = table.Column<bool>(type: "tinyint(1)", nullable: false, defaultValue: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false, defaultValue: true),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    updated_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_company", x => x.Id);
                    table.ForeignKey("FK_tbl_fin_company_tbl_fin_user_created_by", x => x.created_by, "tbl_fin_user", "Id", onDelete: ReferentialAction.SetNull);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_ledger",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    account_group_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    code = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    name = table.Column<string>(type: "varchar(150)", maxLength: 150, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    ledger_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    gstin = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    pan = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    state = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    state_code = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    city = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    address = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    pincode = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    credit_limit = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: true),
                    credit_days = table.Column<short>(type: "smallint", nullable: true),
                    bank_account_no = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    bank_ifsc = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    bank_name = table.Column<string>(type: "longtext", nullable: true).Annotation("MySql:CharSet", "utf8mb4"),
                    is_system = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    is_active = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_by = table.Column<ulong>(type: "bigint unsigned", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_ledger", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "tbl_fin_ledger_opening_balance",
                columns: table => new
                {
                    Id = table.Column<ulong>(type: "bigint unsigned", nullable: false).Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    ledger_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    amount = table.Column<decimal>(type: "decimal(15,2)", precision: 15, scale: 2, nullable: false),
                    balance_type = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false).Annotation("MySql:CharSet", "utf8mb4"),
                    is_carried_forward = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    created_at = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_ledger_opening_balance", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // One counter per company, year, voucher type and branch. VoucherService upserts it with
            // INSERT ... ON DUPLICATE KEY UPDATE, so these four columns are the key. branch_id is 0 for a
            // voucher without a branch, so it has no foreign key.
            migrationBuilder.CreateTable(
                name: "tbl_fin_voucher_sequence",
                columns: table => new
                {
                    company_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    financial_year_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    voucher_type_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    branch_id = table.Column<ulong>(type: "bigint unsigned", nullable: false),
                    last_number = table.Column<ulong>(type: "bigint unsigned", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tbl_fin_voucher_sequence", x => new { x.company_id, x.financial_year_id, x.voucher_type_id, x.branch_id });
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateIndex("IX_tbl_fin_account_group_company_id_parent_group_id_name", "tbl_fin_account_group", new[] { "company_id", "parent_group_id", "name" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_company_created_by", "tbl_fin_company", "created_by");
            migrationBuilder.CreateIndex("IX_tbl_fin_cost_centre_company_id_name", "tbl_fin_cost_centre", new[] { "company_id", "name" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_ledger_company_id_code", "tbl_fin_ledger", new[] { "company_id", "code" }, unique: true);
            migrationBuilder.CreateIndex("IX_tbl_fin_ledger_company_id_name", "tbl_fin_ledger", new[] { "company_id", "name" }, unique: true);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "tbl_fin_ledger_opening_balance");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_entry");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_sequence");

            migrationBuilder.DropTable(
                name: "tbl_fin_cost_centre");

            migrationBuilder.DropTable(
                name: "tbl_fin_ledger");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher");

            migrationBuilder.DropTable(
                name: "tbl_fin_account_group");

            migrationBuilder.DropTable(
                name: "tbl_fin_financial_year");

            migrationBuilder.DropTable(
                name: "tbl_fin_voucher_type");

            migrationBuilder.DropTable(
                name: "tbl_fin_company");
        }
    }
}
