using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.Interfaces;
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

        foreach (var set in typeof(FinanceDbContext).GetProperties()
                     .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var query = (IQueryable<object>)set.GetValue(db)!;
            _ = await query.Take(1).ToListAsync();
        }
    }
}
