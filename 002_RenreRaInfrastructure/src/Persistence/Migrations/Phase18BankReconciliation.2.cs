using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    public partial class Phase18BankReconciliation : Migration
    {
    }
}
