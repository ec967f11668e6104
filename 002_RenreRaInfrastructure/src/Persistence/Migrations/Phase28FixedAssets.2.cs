using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260923014847_Phase28FixedAssets")]
    public partial class Phase28FixedAssets : Migration
    {
    }
}
