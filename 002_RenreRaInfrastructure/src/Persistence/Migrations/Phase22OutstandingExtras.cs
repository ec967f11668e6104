using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260922134913_Phase22OutstandingExtras")]
    public partial class Phase22OutstandingExtras : Migration
    {
    }
}
