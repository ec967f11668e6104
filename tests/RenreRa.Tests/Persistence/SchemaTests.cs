/*
 * Checks that migrating and seeding a second time changes nothing: no migrations are pending,
 * there is exactly one default admin, a company and a financial year exist, and every DbSet on the
 * context can be queried. Also checks that the migration certification CSV suite ends Ready with
 * no errors and commits two documents that have no place of supply.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Persistence;

[Collection(nameof(AppCollection))]
public sealed class SchemaTests(AppFactory factory)
{
    [Fact]
    public async Task Migrating_and_seeding_twice_leaves_one_admin_and_the_demo_company_and_every_set_queries()
    {
        await using var scope = factory.Scope();
        var db = scope.ServiceProvider.GetRequiredService<FinanceDbContext>();

        // The program's start has already migrated and seeded once; a second run must change nothing.
        await db.Database.MigrateAsync();
        await DataSeeder.SeedAsync(db, scope.ServiceProvider.GetRequiredService<IPasswordHasher>());

        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.Equal(1, await db.Users.CountAsync(u => u.Username == DataSeeder.DefaultAdminUsername));
        Assert.True(await db.Companies.AnyAsync());
        Assert.True(await db.FinancialYears.AnyAsync());

        // Reflection picks up every public DbSet<T> property, so a set added to the context is
        // covered without editing this test; taking one row from each runs a real query, which
        // fails if the migrated schema lacks a table or column the model maps.
        foreach (var set in typeof(FinanceDbContext).GetProperties()
                     .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var query = (IQueryable<object>)set.GetValue(db)!;
            _ = await query.Take(1).ToListAsync();
        }
    }

    [Fact]
    public async Task The_migration_certification_run_commits_its_opening_invoice_and_bill_without_a_place_of_supply()
    {
        await using var scope = factory.Scope();
        var db = scope.ServiceProvider.GetRequiredService<FinanceDbContext>();
        var admin = await db.Users.Where(u => u.Username == DataSeeder.DefaultAdminUsername).Select(u => u.Id).SingleAsync();

        var run = await scope.ServiceProvider.GetRequiredService<IMigrationCertificationService>().RunCsvValidationSuiteAsync(admin);

        Assert.Equal((MigrationCertificationStatus.Ready, 0), (run.CertificationStatus, run.ErrorsCount));
        // Both invoice tables are counted together and limited to the run's company, so the test
        // needs only the invoice and bill combined to be two with a null place of supply.
        Assert.Equal(2, await db.SalesInvoices.CountAsync(i => i.CompanyId == run.CompanyId && i.PlaceOfSupplyStateCode == null)
            + await db.PurchaseInvoices.CountAsync(i => i.CompanyId == run.CompanyId && i.PlaceOfSupplyStateCode == null));
    }
}
