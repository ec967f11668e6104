/*
 * Seeds the database in two stages. SeedAsync first runs SeedSystemDataAsync. On an empty database
 * that creates permissions, three roles and the system administrator user; otherwise it finds the
 * existing administrator and resets its username. It then runs a fixed chain of backfills, each
 * adding a missing permission and linking it to roles, and seeds edition feature flags if that
 * table is empty. Only when no company exists does it build a demo company with its financial
 * year, account group tree, ledgers, opening balance, voucher types and payment modes. Saves
 * happen step by step because later rows need the database-generated Ids of earlier ones.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Persistence;

/// <summary>
/// Holds no state of its own; every method works through the FinanceDbContext passed in and saves
/// through it.
/// </summary>
public static class DataSeeder
{
    /// <summary>
    /// Used as both Username and Email of the system administrator, and SeedSystemDataAsync resets
    /// an existing administrator back to this value on every run.
    /// </summary>
    public const string DefaultAdminUsername = "admin@finance.example";
    /// <summary>
    /// Only read when the administrator user is first created, where it is passed through
    /// IPasswordHasher.Hash and the user is flagged MustChangePassword.
    /// </summary>
    private const string DefaultAdminPassword = "admin123";

    // Each tuple is (Code, Name, Prefix): the voucher types every company gets (demo and CompanySetupService).
    public static readonly (string Code, string Name, string Prefix)[] VoucherTypes =
    {
        ("JOURNAL", "Journal", "JRN"),
        ("PAYMENT", "Payment", "PMT"),
        ("RECEIPT", "Receipt", "RCT"),
        ("CONTRA", "Contra", "CTR"),
        ("SALES", "Sales", "SAL"),
        ("PURCHASE", "Purchase", "PUR"),
        ("CREDIT_NOTE", "Credit Note", "CN"),
        ("DEBIT_NOTE", "Debit Note", "DN"),
    };

    /// <summary>
    /// The order is required: system data runs first because the demo company's CreatedBy and every
    /// group and ledger it creates take the administrator's Id.
    /// </summary>
    public static async Task SeedAsync(
        FinanceDbContext db, IPasswordHasher passwordHasher, CancellationToken cancellationToken = default)
    {
        var adminUser = await SeedSystemDataAsync(db, passwordHasher, cancellationToken);
        // The check covers any company, not only the demo one, so once a user has created a
        // company the demo is never added.
        if (!await db.Companies.AnyAsync(cancellationToken))
            await SeedDemoCompanyAsync(db, adminUser.Id, cancellationToken);
    }

    /// <summary>
    /// Permissions, Roles and the default administrator user, idempotent on every run. Guarantees the
    /// administrator role has every permission (some appended here for upgrades whose original seed
    /// predates them), that the default admin user exists and that edition features are seeded.
    /// Returns the (possibly pre-existing) admin user. Never depends on a company existing.
    /// </summary>
    public static async Task<User> SeedSystemDataAsync(
        FinanceDbContext db, IPasswordHasher passwordHasher, CancellationToken cancellationToken = default)
    {
        // The presence of the "administrator" role is the sole test for a first run; it decides
        // between creating everything and loading the existing admin user.
        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        User adminUser;
        if (administrator is null)
        {
            // First run against an empty DB — seeds permissions/roles/admin user only (no companies).
            adminUser = await SeedRolesAndAdminUserAsync(db, passwordHasher, cancellationToken);
        }
        else
        {
            // FirstAsync throws InvalidOperationException when the administrator role exists but
            // no IsSystem user holds it, so seeding stops here instead of recreating the user.
            adminUser = await db.Users.FirstAsync(
                u => u.RoleId == administrator.Id && u.IsSystem, cancellationToken);

            // Whenever the system administrator's username differs from DefaultAdminUsername,
            // it is reset to DefaultAdminUsername (username and email).
            if (adminUser.Username != DefaultAdminUsername)
            {
                adminUser.Username = DefaultAdminUsername;
                // Email is overwritten with the same constant, keeping the two fields equal.
                adminUser.Email = DefaultAdminUsername;
                await db.SaveChangesAsync(cancellationToken);
            }
        }

        // The backfills also run on a first run, after the roles exist. There, company.manage and
        // the banking permissions are already inserted and return early. backup.manage,
        // license.manage and migration.manage reach the administrator role only through these
        // calls.
        await BackfillCompanyManagePermissionAsync(db, cancellationToken);
        await BackfillBankingPermissionsAsync(db, cancellationToken);
        await BackfillBackupPermissionAsync(db, cancellationToken);
        await BackfillLicensePermissionAsync(db, cancellationToken);
        await BackfillMigrationPermissionAsync(db, cancellationToken);
        // Runs after the permission backfills and does not depend on them; its only guard is
        // whether the EditionFeatures table has any rows.
        await EnsureEditionFeaturesSeedAsync(db, cancellationToken);
        return adminUser;
    }

    private static async Task BackfillMigrationPermissionAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        // The check is by permission name only. If the permission exists but its link to the
        // administrator role has been removed, the link is not recreated.
        if (await db.Permissions.AnyAsync(p => p.Name == "migration.manage", cancellationToken))
            return;

        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        if (administrator is null)
            return;

        // Created only when the administrator role exists; no other role receives this permission.
        var permission = new Permission
        {
            Name = "migration.manage", Module = "system",
            Description = "Stage, validate, commit, and roll back CSV data migrations; run migration certification",
        };
        db.Permissions.Add(permission);
        // This first save gives the permission its Id, which the RolePermission below needs. If
        // the second save fails, the permission row stays and later runs return at the name check.
        await db.SaveChangesAsync(cancellationToken);

        db.RolePermissions.Add(new RolePermission
        {
            RoleId = administrator.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Follows the same add-then-link sequence as BackfillMigrationPermissionAsync, keyed on
    /// "license.manage" in the "system" module, and grants it only to the administrator role.
    /// </summary>
    private static async Task BackfillLicensePermissionAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        if (await db.Permissions.AnyAsync(p => p.Name == "license.manage", cancellationToken))
            return;

        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        if (administrator is null)
            return;

        var permission = new Permission
        {
            Name = "license.manage", Module = "system",
            Description = "Activate, check in with, suspend, revoke, and reinstate this installation's license",
        };
        db.Permissions.Add(permission);
        await db.SaveChangesAsync(cancellationToken);

        db.RolePermissions.Add(new RolePermission
        {
            RoleId = administrator.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsureEditionFeaturesSeedAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        // The guard covers the whole table. Once any row exists nothing here is inserted, so a
        // feature key added to this list does not reach a database that was already seeded.
        if (await db.EditionFeatures.AnyAsync(cancellationToken))
            return;

        // Nine rows, one per edition for each of three feature keys. For example, migration_center
        // is enabled only for Enterprise, while advanced_accounting and analytics are enabled for
        // Business and Enterprise but not Basic.
        db.EditionFeatures.AddRange(
            new EditionFeature { Edition = LicenseEdition.Basic,      FeatureKey = "advanced_accounting", Enabled = false },
            new EditionFeature { Edition = LicenseEdition.Business,   FeatureKey = "advanced_accounting", Enabled = true },
            new EditionFeature { Edition = LicenseEdition.Enterprise, FeatureKey = "advanced_accounting", Enabled = true },

            new EditionFeature { Edition = LicenseEdition.Basic,      FeatureKey = "migration_center", Enabled = false },
            new EditionFeature { Edition = LicenseEdition.Business,   FeatureKey = "migration_center", Enabled = false },
            new EditionFeature { Edition = LicenseEdition.Enterprise, FeatureKey = "migration_center", Enabled = true },

            new EditionFeature { Edition = LicenseEdition.Basic,      FeatureKey = "analytics", Enabled = false },
            new EditionFeature { Edition = LicenseEdition.Business,   FeatureKey = "analytics", Enabled = true },
            new EditionFeature { Edition = LicenseEdition.Enterprise, FeatureKey = "analytics", Enabled = true });

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Same add-then-link sequence as the other system backfills, keyed on "backup.manage", granted
    /// to the administrator role alone.
    /// </summary>
    private static async Task BackfillBackupPermissionAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        if (await db.Permissions.AnyAsync(p => p.Name == "backup.manage", cancellationToken))
            return;

        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        if (administrator is null)
            return;

        var permission = new Permission
        {
            Name = "backup.manage", Module = "system",
            Description = "Run/validate/restore/delete database backups and change backup configuration",
        };
        db.Permissions.Add(permission);
        await db.SaveChangesAsync(cancellationToken);

        db.RolePermissions.Add(new RolePermission
        {
            RoleId = administrator.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task BackfillBankingPermissionsAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        // Only receipt.create is tested. If it exists, the other three banking permissions are
        // assumed present, and none of the four is added or relinked.
        if (await db.Permissions.AnyAsync(p => p.Name == "receipt.create", cancellationToken))
            return;

        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        // The accountant role is optional here; a missing administrator ends the backfill, but a
        // missing accountant only skips its links.
        var accountant = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "accountant", cancellationToken);
        if (administrator is null)
            return;

        var newPermissions = new[]
        {
            new Permission { Name = "receipt.create",  Module = "banking", Description = "Create and post Receipt vouchers against customer invoices" },
            new Permission { Name = "receipt.cancel",  Module = "banking", Description = "Cancel a posted Receipt or mark its cheque bounced" },
            new Permission { Name = "payment.create",  Module = "banking", Description = "Create and post Payment vouchers against supplier invoices" },
            new Permission { Name = "payment.cancel",  Module = "banking", Description = "Cancel a posted Payment or mark its cheque bounced" },
        };
        db.Permissions.AddRange(newPermissions);
        // Saving here assigns Ids to all four permissions before the loop below builds
        // RolePermission rows from them.
        await db.SaveChangesAsync(cancellationToken);

        foreach (var permission in newPermissions)
        {
            db.RolePermissions.Add(
                new RolePermission { RoleId = administrator.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow });
            // Each of the four permissions is linked to the administrator and, when that role
            // exists, to the accountant. The viewer role never receives them.
            if (accountant is not null)
                db.RolePermissions.Add(
                    new RolePermission { RoleId = accountant.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow });
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task BackfillCompanyManagePermissionAsync(
        FinanceDbContext db, CancellationToken cancellationToken)
    {
        // company.manage is also in the first-run permission list, so this only adds rows on a
        // database whose roles were seeded without it.
        if (await db.Permissions.AnyAsync(p => p.Name == "company.manage", cancellationToken))
            return;

        var administrator = await db.Roles.FirstOrDefaultAsync(r => r.Slug == "administrator", cancellationToken);
        if (administrator is null)
            return;

        var permission = new Permission
        {
            Name = "company.manage", Module = "masters", Description = "Create companies, financial years, account groups, and ledgers",
        };
        db.Permissions.Add(permission);
        await db.SaveChangesAsync(cancellationToken);

        db.RolePermissions.Add(
            new RolePermission { RoleId = administrator.Id, PermissionId = permission.Id, CreatedAt = DateTime.UtcNow });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task<User> SeedRolesAndAdminUserAsync(
        FinanceDbContext db, IPasswordHasher passwordHasher, CancellationToken cancellationToken)
    {
        // Twelve permissions. Names must be unique because the dictionary built below from this
        // array throws on a duplicate key.
        var permissions = new[]
        {
            new Permission { Name = "user.manage",       Module = "auth",       Description = "Create, edit, disable, and reset passwords for user accounts" },
            new Permission { Name = "role.manage",       Module = "auth",       Description = "View roles and their permission assignments" },
            new Permission { Name = "company.manage",    Module = "masters",    Description = "Create companies, financial years, account groups, and ledgers" },
            new Permission { Name = "voucher.create",    Module = "accounting", Description = "Create draft vouchers" },
            new Permission { Name = "voucher.post",      Module = "accounting", Description = "Post a draft voucher" },
            new Permission { Name = "voucher.cancel",    Module = "accounting", Description = "Cancel a posted voucher" },
            new Permission { Name = "ledger.view",       Module = "accounting", Description = "View ledgers and account balances" },
            new Permission { Name = "report.view",       Module = "reporting",  Description = "View Trial Balance, P&L, and Balance Sheet" },
            new Permission { Name = "receipt.create",    Module = "banking",        Description = "Create and post Receipt vouchers against customer invoices" },
            new Permission { Name = "receipt.cancel",    Module = "banking",        Description = "Cancel a posted Receipt or mark its cheque bounced" },
            new Permission { Name = "payment.create",    Module = "banking",        Description = "Create and post Payment vouchers against supplier invoices" },
            new Permission { Name = "payment.cancel",    Module = "banking",        Description = "Cancel a posted Payment or mark its cheque bounced" },
        };
        db.Permissions.AddRange(permissions);
        // Saved before the name map and role links are built, since RolePermission rows need the
        // generated permission Ids.
        await db.SaveChangesAsync(cancellationToken);

        // Lookups go through this map, so AssignPermissions throws KeyNotFoundException for any
        // name not in the array above.
        var byName = permissions.ToDictionary(p => p.Name);

        var administrator = new Role { Name = "Administrator", Slug = "administrator", Description = "Full access", IsSystem = true };
        var accountant = new Role { Name = "Accountant", Slug = "accountant", Description = "Day-to-day voucher entry and reporting" };
        var viewer = new Role { Name = "Viewer", Slug = "viewer", Description = "Read-only access to ledgers and reports" };
        db.Roles.AddRange(administrator, accountant, viewer);
        // Roles are saved before assignment because AssignPermissions reads role.Id, which is only
        // set once the insert has happened.
        await db.SaveChangesAsync(cancellationToken);

        // The administrator gets all twelve names, the accountant eight, covering vouchers except
        // cancel plus the ledger, report and banking permissions, and the viewer two.
        AssignPermissions(administrator, permissions.Select(p => p.Name).ToArray());
        AssignPermissions(accountant, ["voucher.create", "voucher.post", "ledger.view", "report.view", "receipt.create", "receipt.cancel", "payment.create", "payment.cancel"]);
        AssignPermissions(viewer, ["ledger.view", "report.view"]);
        // A single save persists all 22 RolePermission rows queued by the three AssignPermissions
        // calls.
        await db.SaveChangesAsync(cancellationToken);

        // IsSystem together with the administrator RoleId is what SeedSystemDataAsync matches on
        // later runs to find this user again.
        var adminUser = new User
        {
            Uuid = Guid.NewGuid().ToString(),
            Username = DefaultAdminUsername,
            Email = DefaultAdminUsername,
            FullName = "Administrator",
            PasswordHash = passwordHasher.Hash(DefaultAdminPassword),
            RoleId = administrator.Id,
            Status = UserStatus.Active,
            IsSystem = true,
            MustChangePassword = true,
        };
        db.Users.Add(adminUser);
        await db.SaveChangesAsync(cancellationToken);

        return adminUser;

        // Only queues RolePermission rows in the change tracker; the caller's SaveChangesAsync
        // persists them.
        void AssignPermissions(Role role, string[] names)
        {
            foreach (var name in names)
                db.RolePermissions.Add(
                    new RolePermission { RoleId = role.Id, PermissionId = byName[name].Id, CreatedAt = DateTime.UtcNow });
        }
    }

    private static async Task SeedDemoCompanyAsync(
        FinanceDbContext db, long userId, CancellationToken cancellationToken)
    {
        // FyStartMonth 4 matches the April-to-March financial year created below.
        var company = new Company
        {
            Name = "Demo Company Pvt Ltd",
            LegalName = "Demo Company Private Limited",
            State = "Odisha", StateCode = "21", Country = "India",
            FyStartMonth = 4,
            CreatedBy = userId,
        };
        db.Companies.Add(company);
        await db.SaveChangesAsync(cancellationToken);

        var fy = new FinancialYear
        {
            CompanyId = company.Id,
            Code = "2025-26",
            StartDate = new DateOnly(2025, 4, 1),
            EndDate = new DateOnly(2026, 3, 31),
        };
        db.FinancialYears.Add(fy);
        await db.SaveChangesAsync(cancellationToken);

        // Saves each group at once so its Id can be returned and passed as parentId to child
        // groups. A parent must therefore be added before its children.
        async Task<long> AddGroup(string name, long? parentId, AccountNature? nature, bool affectsPl)
        {
            var group = new AccountGroup
            {
                CompanyId = company.Id,
                ParentGroupId = parentId,
                Name = name,
                Nature = nature,
                AffectsPl = affectsPl,
                IsSystem = true,
                CreatedBy = userId,
            };
            db.AccountGroups.Add(group);
            await db.SaveChangesAsync(cancellationToken);
            return group.Id;
        }

        // Saves each ledger immediately so its Id can be returned; the Cash ledger's Id is needed
        // for the opening balance.
        async Task<long> AddLedger(string code, string name, long groupId, LedgerType type)
        {
            var ledger = new Ledger
            {
                CompanyId = company.Id,
                AccountGroupId = groupId,
                Code = code,
                Name = name,
                LedgerType = type,
                IsSystem = true,
                CreatedBy = userId,
            };
            db.Ledgers.Add(ledger);
            await db.SaveChangesAsync(cancellationToken);
            return ledger.Id;
        }

        // Capital
        var capital = await AddGroup("Capital", null, AccountNature.Equity, false);
        // Only the top-level groups carry a Nature; subgroups pass null.
        await AddGroup("Capital Account", capital, null, false);
        await AddGroup("Reserves & Surplus", capital, null, false);

        // Current Assets
        var currentAssets = await AddGroup("Current Assets", null, AccountNature.Asset, false);
        // The Cash-in-Hand Id is kept because the Cash ledger is placed in this group.
        var cashInHand = await AddGroup("Cash-in-Hand", currentAssets, null, false);
        await AddGroup("Bank Accounts", currentAssets, null, false);
        await AddGroup("Sundry Debtors", currentAssets, null, false);
        await AddGroup("Loans & Advances (Asset)", currentAssets, null, false);
        await AddGroup("Other Current Assets", currentAssets, null, false);

        // Fixed Assets
        var fixedAssets = await AddGroup("Fixed Assets", null, AccountNature.Asset, false);
        await AddGroup("Land", fixedAssets, null, false);
        await AddGroup("Building", fixedAssets, null, false);
        await AddGroup("Plant & Machinery", fixedAssets, null, false);
        await AddGroup("Furniture & Fixtures", fixedAssets, null, false);
        await AddGroup("Vehicles", fixedAssets, null, false);
        await AddGroup("Computer / IT Equipment", fixedAssets, null, false);
        await AddGroup("Other Fixed Assets", fixedAssets, null, false);

        // Current Liabilities
        var currentLiabilities = await AddGroup("Current Liabilities", null, AccountNature.Liability, false);
        await AddGroup("Sundry Creditors", currentLiabilities, null, false);
        // The Duties & Taxes Id is kept as the parent of the three GST output ledgers.
        var dutiesTaxes = await AddGroup("Duties & Taxes", currentLiabilities, null, false);
        await AddGroup("Other Current Liabilities", currentLiabilities, null, false);
        await AddGroup("Provisions", currentLiabilities, null, false);

        // Loans (Liability)
        var loans = await AddGroup("Loans (Liability)", null, AccountNature.Liability, false);
        await AddGroup("Secured Loans", loans, null, false);
        await AddGroup("Unsecured Loans", loans, null, false);

        // Income / Expenses
        var income = await AddGroup("Income", null, AccountNature.Income, affectsPl: true);
        // AffectsPl is true only in the Income and Expenses branches; every Capital, asset and
        // liability group passes false.
        await AddGroup("Direct Income", income, null, affectsPl: true);
        await AddGroup("Indirect Income", income, null, affectsPl: true);

        var expenses = await AddGroup("Expenses", null, AccountNature.Expense, affectsPl: true);
        await AddGroup("Direct Expenses", expenses, null, affectsPl: true);
        // The Indirect Expenses Id is kept for the Round Off ledger.
        var indirectExpenses = await AddGroup("Indirect Expenses", expenses, null, affectsPl: true);

        // Ledgers
        var cashLedgerId = await AddLedger("CASH", "Cash", cashInHand, LedgerType.Cash);
        // The three output tax ledgers share the Duties & Taxes group and LedgerType.TaxOutput;
        // Round Off is the only General ledger.
        await AddLedger("CGST-OUT", "CGST Output", dutiesTaxes, LedgerType.TaxOutput);
        await AddLedger("SGST-OUT", "SGST Output", dutiesTaxes, LedgerType.TaxOutput);
        await AddLedger("IGST-OUT", "IGST Output", dutiesTaxes, LedgerType.TaxOutput);
        await AddLedger("ROUND-OFF", "Round Off", indirectExpenses, LedgerType.General);

        // A zero debit opening balance for Cash in the demo financial year. It is only queued here
        // and is persisted by the final save at the end of the method.
        db.LedgerOpeningBalances.Add(new LedgerOpeningBalance
        {
            CompanyId = company.Id,
            FinancialYearId = fy.Id,
            LedgerId = cashLedgerId,
            Amount = 0m,
            BalanceType = BalanceType.Debit,
        });

        // Reuses the shared VoucherTypes array, so the demo company gets the same eight codes,
        // names and prefixes as any other company built from it.
        foreach (var (code, name, prefix) in VoucherTypes)
            db.VoucherTypes.Add(new VoucherType { CompanyId = company.Id, Code = code, Name = name, Prefix = prefix });

        // Each tuple is (Name, RequiresChequeDetails); Cheque is the only mode that requires
        // cheque details.
        var paymentModes = new[]
        {
            ("Cash", false),
            ("Cheque", true),
            ("NEFT", false),
            ("RTGS", false),
            ("UPI", false),
        };
        foreach (var (name, requiresChequeDetails) in paymentModes)
            db.PaymentModes.Add(new PaymentMode { CompanyId = company.Id, Name = name, RequiresChequeDetails = requiresChequeDetails });

        // One save persists the opening balance, the eight voucher types and the five payment
        // modes together. None of them needs an Id from another row queued in the same batch.
        await db.SaveChangesAsync(cancellationToken);
    }
}
