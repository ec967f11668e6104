using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Metadata;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Phase40MigrationCertification : Migration
    {
    }
}
