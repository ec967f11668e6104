using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Masters : Migration
    {
    }
}
