using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(FinanceDbContext))]
[Migration("20260924120103_Phase38Licensing")]
public partial class Phase38Licensing : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
