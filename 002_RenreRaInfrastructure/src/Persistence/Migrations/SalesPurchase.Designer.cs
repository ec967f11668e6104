using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using RenreRa.Infrastructure.Persistence;

#nullable disable

namespace RenreRa.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(FinanceDbContext))]
    [Migration("20260921171946_SalesPurchase")]
    public partial class SalesPurchase : Migration
    {
    }
}
