#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    public partial class InventoryReturns : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
