#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace RenreRa.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class Phase39Migration : Migration
{
}
