using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Persistence.Migrations;

[DbContext(typeof(FinanceDbContext))]
[Migration("20260925011906_Phase42LedgerBankDetails")]
public partial class Phase42LedgerBankDetails : Migration { }
