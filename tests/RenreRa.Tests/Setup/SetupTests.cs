/*
 * End-to-end tests drive the web app the way a browser would, and check the effects by reading
 * FinanceDbContext directly. A signed-in client from the shared AppFactory loads a page, and
 * Submit scrapes the form that posts to a given action, fills every field, overrides the chosen
 * ones, posts it and can require a redirect to an exact location. Each test works either in the
 * seeded demo company (DemoClientAsync) or in a fresh company set up by ArrangeBooksAsync. The
 * client is switched to that company first, so company-scoped pages act on it. Steps with no form
 * behind them call the application services in their own DI scope.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Inventory;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Setup;

/// <summary>
/// Every test in AppCollection shares one AppFactory and one database, and xUnit runs a
/// collection's tests one after another. Rows from earlier tests stay behind, so names and codes
/// carry a U() suffix and lookups filter by it.
/// </summary>
[Collection(nameof(AppCollection))]
public sealed class SetupTests(AppFactory factory)
{
    /// <summary>
    /// First eight hex digits of a fresh GUID, for example "3f2a9c1e". They keep names and codes
    /// distinct across tests and repeated runs on the shared database.
    /// </summary>
    private static string U() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Covers the company's whole setup path: create it by form, check its seeded voucher types,
    /// post a journal, save its settings, upload a logo and see the logo on an invoice print.
    /// </summary>
    [Fact]
    public async Task Company_is_created_able_to_post_configured_and_its_logo_shows_on_the_invoice_print()
    {
        var client = await factory.SignInAsync();
        var name = "Setup Co " + U();
        await Submit(client, "/Company/Create", new() { ["Name"] = name, ["StateCode"] = "27" }, "/Company");
        // The name is unique because of the suffix, so SingleAsync finds exactly the company just
        // created and throws if there is none or more than one.
        var companyId = await Db(db => db.Companies.Where(c => c.Name == name).Select(c => c.Id).SingleAsync());
        var books = await ArrangeBooksAsync(companyId);
        // Company creation must seed the same voucher type codes as DataSeeder.VoucherTypes. Both
        // sides are sorted, so only the set of codes is compared, element by element.
        Assert.Equal(DataSeeder.VoucherTypes.Select(t => t.Code).Order(), await Db(db => db.VoucherTypes.Where(t => t.CompanyId == companyId).Select(t => t.Code).OrderBy(c => c).ToListAsync()));
        // Posting a journal dated 1 June 2023, inside the 2023-24 year, shows the new company can
        // post.
        await JournalAsync(companyId, books, new(2023, 6, 1));
        // Enum settings post as numeric strings. The assertion below maps them: "1" is Allow for
        // NegativeStockPolicy, "1" is Fifo for StockValuationMethod and "2" is HardBlock for
        // CreditLimitPolicy.
        await Submit(client, $"/Company/Settings/{companyId}", new()
        {
            ["Phone"] = "022-5550100", ["InvoiceTerms"] = "Pay within 30 days", ["SalesLedgerId"] = books.Capital.ToString(),
            ["NegativeStockPolicy"] = "1", ["StockValuationMethod"] = "1", ["CreditLimitPolicy"] = "2",
        }, $"/Company/Settings/{companyId}");
        var company = await Db(db => db.Companies.SingleAsync(c => c.Id == companyId));
        Assert.Equal(("022-5550100", "Pay within 30 days", books.Capital), (company.Phone, company.InvoiceTerms, company.SalesLedgerId));
        Assert.Equal((NegativeStockPolicy.Allow, StockValuationMethod.Fifo, CreditLimitPolicy.HardBlock),
            (company.NegativeStockPolicy, company.StockValuationMethod, company.CreditLimitPolicy));
        // The upload lands on disk under the content root, so the finally block deletes it.
        // Otherwise a rerun or another test would find a stale logo.
        var logoFile = Path.Combine(factory.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().ContentRootPath,
            "wwwroot", "uploads", "logos", $"{companyId}.png");
        try
        {
            // The multipart post is built by hand because Submit only sends url-encoded fields.
            // The antiforgery token is therefore scraped from the settings page first.
            var token = AppFactory.Token(await client.GetStringAsync($"/Company/Settings/{companyId}"));
            // An eight-byte body, declared as image/png through the content type header set below.
            var logo = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            logo.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            var upload = await client.PostAsync("/Company/Logo", new MultipartFormDataContent
            {
                { new StringContent(token), "__RequestVerificationToken" }, { new StringContent(companyId.ToString()), "CompanyId" }, { logo, "Logo", "logo.png" },
            });
            // The client hands back redirects without following them, which is what Submit also
            // relies on. The Location header is therefore present and names the settings page.
            Assert.Equal($"/Company/Settings/{companyId}", upload.Headers.Location!.OriginalString);
            var logoPath = $"/uploads/logos/{companyId}.png";
            // The settings page must now reference the logo by its public URL, and the static file
            // must actually be served.
            Assert.Contains($"src=\"{logoPath}\"", await client.GetStringAsync($"/Company/Settings/{companyId}"));
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(logoPath)).StatusCode);
            long invoiceId;
            // The invoice is built through the services in a scope of its own, which is disposed
            // before the print page is requested.
            await using (var scope = factory.Scope())
            {
                var masters = scope.ServiceProvider.GetRequiredService<IMasterDataService>();
                var customer = await masters.CreateCustomerAsync(companyId, new CreatePartyRequest { Code = "C1", Name = "Walk In", AccountGroupId = books.AssetGroup }, null);
                var unit = await masters.CreateUnitAsync(companyId, new CreateUnitRequest { Name = "Pieces", ShortName = "PCS" });
                var item = await masters.CreateItemAsync(companyId, new CreateItemRequest { Code = "I1", Name = "Widget", UnitId = unit, ConversionFactor = 1 }, null);
                // A single line of 1 item at rate 100, dated within the books' year and charged to
                // the new customer's ledger.
                invoiceId = (await scope.ServiceProvider.GetRequiredService<ISalesInvoiceService>().CreateSalesInvoiceAsync(new CreateSalesInvoiceRequest
                {
                    CompanyId = companyId, FinancialYearId = books.Year, InvoiceDate = new(2023, 6, 1), CustomerLedgerId = customer.LedgerId,
                    Lines = [new() { ItemId = item, Qty = 1, Rate = 100 }],
                }, 1)).Id;
            }
            // The client is switched to the company that owns the invoice before it opens the
            // print page.
            await SwitchAsync(client, companyId);
            Assert.Contains($"src=\"{logoPath}\"", await client.GetStringAsync($"/SalesInvoice/Print/{invoiceId}"));
        }
        finally { File.Delete(logoFile); }
    }

    /// <summary>
    /// Covers the year-end cycle: close 2023-24, carry its balances into 2024-25, reopen it with a
    /// reason, then read its audit report. No journal is posted here, so the only balances are the
    /// 700 openings.
    /// </summary>
    [Fact]
    public async Task Financial_year_is_created_closed_carried_forward_reopened_and_audited()
    {
        var (client, companyId, books) = await NewBooksClientAsync();
        await Submit(client, "/FinancialYear/Create", new() { ["Code"] = "2024-25", ["StartDate"] = "2024-04-01", ["EndDate"] = "2025-03-31" }, "/FinancialYear");
        var nextYear = await Db(db => db.FinancialYears.Where(f => f.CompanyId == companyId && f.Code == "2024-25").Select(f => f.Id).SingleAsync());
        Assert.Contains("Close financial year 2023-24", await client.GetStringAsync($"/FinancialYear/PreClose/{books.Year}"));
        // The PreClose page holds the form that posts to /FinancialYear/Close. Its own fields say
        // which year is closed, and success redirects to the index.
        await Submit(client, $"/FinancialYear/PreClose/{books.Year}", new(), "/FinancialYear", "/FinancialYear/Close");
        Assert.True(await Db(db => db.FinancialYears.Where(f => f.Id == books.Year).Select(f => f.IsClosed).SingleAsync()));
        // The carry-forward form on the index page needs only the target year. The source year
        // comes from whatever values the form itself already carries.
        await Submit(client, "/FinancialYear", new() { ["toFinancialYearId"] = nextYear.ToString() }, "/FinancialYear", "/FinancialYear/CarryForward");
        // Bank 700 Dr and Capital 700 Cr are the two balances carried, and equal sides make the
        // opening trial balance balanced.
        Assert.Contains("Carried forward 2 ledger balance(s). Opening trial balance: balanced.", await client.GetStringAsync("/FinancialYear"));
        var carried = await Db(db => db.LedgerOpeningBalances.Where(o => o.FinancialYearId == nextYear).OrderBy(o => o.LedgerId)
            .Select(o => new { o.LedgerId, o.Amount, o.BalanceType, o.IsCarriedForward }).ToListAsync());
        // The rows are ordered by ledger id. Bank is created before Capital in ArrangeBooksAsync,
        // so it comes first. The anonymous types compare by value, property by property.
        Assert.Equal([new { LedgerId = books.Bank, Amount = 700m, BalanceType = BalanceType.Debit, IsCarriedForward = true },
            new { LedgerId = books.Capital, Amount = 700m, BalanceType = BalanceType.Credit, IsCarriedForward = true }], carried);
        // Reopening requires a reason field. The form must contain it, or Submit fails before
        // posting.
        await Submit(client, "/FinancialYear", new() { ["reason"] = "Audit adjustment" }, "/FinancialYear", "/FinancialYear/Reopen");
        var year = await Db(db => db.FinancialYears.SingleAsync(f => f.Id == books.Year));
        Assert.False(year.IsClosed);
        Assert.NotNull(year.ReopenedAt);
        var report = await client.GetStringAsync($"/FinancialYear/AuditReport/{books.Year}");
        Assert.Contains("Year-end audit report 2023-24", report);
        // The audit report must list the Bank ledger by code and name, with its 700.00 balance in
        // the amount column.
        Assert.Matches(@"<td>BANK</td>\s*<td>Bank</td>\s*<td class=""text-end"">700\.00</td>", report);
    }

    /// <summary>
    /// Locks May 2023 and posts on both sides of the lock's end. A journal on 31 May is refused and
    /// one on 1 June goes through, so the end date counts as inside the lock.
    /// </summary>
    [Fact]
    public async Task A_locked_period_refuses_postings_until_it_is_unlocked()
    {
        var (client, companyId, books) = await NewBooksClientAsync();
        await Submit(client, "/PeriodLock", new() { ["periodStart"] = "2023-05-01", ["periodEnd"] = "2023-05-31" }, "/PeriodLock", "/PeriodLock/Lock");
        var lockId = await Db(db => db.PeriodLocks.Where(l => l.CompanyId == companyId && l.IsActive).Select(l => l.Id).SingleAsync());
        // The refusal comes out of the voucher service as an AccountingException with a code, not
        // through a page.
        var refused = await Assert.ThrowsAsync<AccountingException>(() => JournalAsync(companyId, books, new(2023, 5, 31)));
        Assert.Equal("PERIOD_LOCKED", refused.Code);
        await JournalAsync(companyId, books, new(2023, 6, 1));
        // The lock id is read from the one active lock this fresh company has, and posted to the
        // Unlock form on the same index page.
        await Submit(client, "/PeriodLock", new() { ["id"] = lockId.ToString() }, "/PeriodLock", "/PeriodLock/Unlock");
        Assert.Contains("Unlocked", await client.GetStringAsync("/PeriodLock"));
        // The same 31 May posting that was refused now succeeds, which proves the unlock took
        // effect.
        await JournalAsync(companyId, books, new(2023, 5, 31));
    }

    [Fact]
    public async Task Account_group_is_added_under_its_parent_and_a_ledger_with_bank_details_and_opening_balance()
    {
        var (client, companyId, books) = await NewBooksClientAsync();
        var group = "Banks " + U();
        // The new group is parented to the books' Assets group, which ArrangeBooksAsync creates at
        // the top level.
        await Submit(client, "/AccountGroup/Create", new() { ["Name"] = group, ["ParentGroupId"] = books.AssetGroup.ToString() }, "/AccountGroup");
        // The list must render the group with the left padding this nesting level gets. The name
        // goes into the regex unescaped; the hex suffix and the fixed text contain no regex
        // metacharacters.
        Assert.Matches($@"padding-left: 1\.75rem;"">{group}</td>", await client.GetStringAsync("/AccountGroup"));
        var groupId = await Db(db => db.AccountGroups.Where(g => g.Name == group && g.ParentGroupId == books.AssetGroup).Select(g => g.Id).SingleAsync());
        // Numeric enum fields map as follows: LedgerType "2" is Bank, OpeningType "0" is Debit and
        // BankAccountType "1" is Current, as the assertions below confirm. IsDefaultBank can be
        // overridden because a hidden field of that name is scraped.
        await Submit(client, "/Ledger/Create", new()
        {
            ["Code"] = "HDFC", ["Name"] = "HDFC Current", ["AccountGroupId"] = groupId.ToString(), ["LedgerType"] = "2",
            ["BankName"] = "HDFC Bank", ["BankAccountNo"] = "50100012345", ["BankIfsc"] = "HDFC0000123", ["BankBranch"] = "Fort",
            ["IsDefaultBank"] = "true", ["OpeningAmount"] = "2500", ["OpeningType"] = "0", ["BankAccountType"] = "1",
        }, "/Ledger");
        var ledger = await Db(db => db.Ledgers.SingleAsync(l => l.CompanyId == companyId && l.Code == "HDFC"));
        Assert.Equal((groupId, LedgerType.Bank, "HDFC Bank", "50100012345", "HDFC0000123", "Fort", true, BankAccountType.Current),
            (ledger.AccountGroupId, ledger.LedgerType, ledger.BankName, ledger.BankAccountNo, ledger.BankIfsc, ledger.BankBranch, ledger.IsDefaultBank, ledger.BankAccountType));
        var opening = await Db(db => db.LedgerOpeningBalances.SingleAsync(o => o.LedgerId == ledger.Id));
        // An opening of 2500 Dr is stored against the books' year, which is the only year this
        // company has.
        Assert.Equal((books.Year, 2500m, BalanceType.Debit), (opening.FinancialYearId, opening.Amount, opening.BalanceType));
    }

    [Fact]
    public async Task Customer_is_added_deactivated_reactivated_and_made_the_walk_in_default()
    {
        var client = await DemoClientAsync();
        var code = "CUS" + U();
        await Submit(client, "/Customer/Create", new() { ["Code"] = code, ["Name"] = "Cust " + code, ["City"] = "Pune", ["CreditDays"] = "15" }, "/Customer");
        // A customer is found through its ledger's code, joining Customers to Ledgers on LedgerId.
        var customer = await Db(db => db.Customers.Join(db.Ledgers.Where(l => l.Code == code), c => c.LedgerId, l => l.Id, (c, l) => c).SingleAsync());
        Assert.Contains("Cust " + code, await client.GetStringAsync("/Customer"));
        // SetActive is posted from the form on the index page, with the customer id and the flag
        // overridden.
        await Submit(client, "/Customer", new() { ["id"] = customer.Id.ToString(), ["isActive"] = "false" }, "/Customer", "/Customer/SetActive");
        // Deactivating a customer also deactivates its ledger, so both flags read false.
        Assert.Equal((false, false), await Db(db => db.Customers.Where(c => c.Id == customer.Id).Select(c => new ValueTuple<bool, bool>(c.IsActive, db.Ledgers.Single(l => l.Id == c.LedgerId).IsActive)).SingleAsync()));
        await Submit(client, "/Customer", new() { ["id"] = customer.Id.ToString(), ["isActive"] = "true" }, "/Customer", "/Customer/SetActive");
        Assert.True(await Db(db => db.Customers.Where(c => c.Id == customer.Id).Select(c => c.IsActive).SingleAsync()));
        // Making a customer the default stores its ledger id, not the customer id, on the
        // customer's company.
        await Submit(client, "/Customer", new() { ["ledgerId"] = customer.LedgerId.ToString() }, "/Customer", "/Customer/SetDefault");
        Assert.Equal(customer.LedgerId, await Db(db => db.Companies.Where(c => c.Id == customer.CompanyId).Select(c => c.DefaultCustomerLedgerId).SingleAsync()));
    }

    [Fact]
    public async Task Supplier_is_added_deactivated_and_reactivated()
    {
        var client = await DemoClientAsync();
        var code = "SUP" + U();
        await Submit(client, "/Supplier/Create", new() { ["Code"] = code, ["Name"] = "Supp " + code, ["Gstin"] = "27AAAAA0000A1Z5" }, "/Supplier");
        var supplier = await Db(db => db.Suppliers.Join(db.Ledgers.Where(l => l.Code == code), s => s.LedgerId, l => l.Id, (s, l) => s).SingleAsync());
        await Submit(client, "/Supplier", new() { ["id"] = supplier.Id.ToString(), ["isActive"] = "false" }, "/Supplier", "/Supplier/SetActive");
        Assert.False(await Db(db => db.Suppliers.Where(s => s.Id == supplier.Id).Select(s => s.IsActive).SingleAsync()));
        // The supplier list must show an inactive marker once a supplier is deactivated.
        Assert.Contains("Inactive", await client.GetStringAsync("/Supplier"));
        await Submit(client, "/Supplier", new() { ["id"] = supplier.Id.ToString(), ["isActive"] = "true" }, "/Supplier", "/Supplier/SetActive");
        Assert.True(await Db(db => db.Suppliers.Where(s => s.Id == supplier.Id).Select(s => s.IsActive).SingleAsync()));
    }

    /// <summary>
    /// Units, categories, brands and tax rates are made through the master data service. The item
    /// form then links all four, and the item must keep them with its opening quantity and rate.
    /// </summary>
    [Fact]
    public async Task Item_is_added_with_its_masters_and_opening_stock_then_deactivated()
    {
        var client = await DemoClientAsync();
        var companyId = await DemoCompanyIdAsync();
        var u = U();
        long unit, category, brand, rate;
        await using (var scope = factory.Scope())
        {
            var masters = scope.ServiceProvider.GetRequiredService<IMasterDataService>();
            // The suffix keeps the unit's name and short name unique within the shared demo
            // company.
            unit = await masters.CreateUnitAsync(companyId, new CreateUnitRequest { Name = "Box " + u, ShortName = "B" + u });
            category = await masters.CreateItemCategoryAsync(companyId, new CreateItemCategoryRequest { Name = "Cat " + u });
            brand = await masters.CreateBrandAsync(companyId, new CreateBrandRequest { Name = "Brand " + u });
            rate = await masters.CreateGstRateAsync(companyId, new CreateGstRateRequest { Name = "GST 18 " + u, Rate = 18 });
        }
        await Submit(client, "/Item/Create", new()
        {
            ["Code"] = "ITM" + u, ["Name"] = "Item " + u, ["UnitId"] = unit.ToString(), ["CategoryId"] = category.ToString(), ["BrandId"] = brand.ToString(),
            ["GstRateId"] = rate.ToString(), ["HsnSac"] = "8471", ["SalesRate"] = "120", ["OpeningQty"] = "10", ["OpeningRate"] = "25",
        }, "/Item");
        var item = await Db(db => db.Items.SingleAsync(i => i.Code == "ITM" + u));
        // A new item is active by default, and its opening quantity 10 and rate 25 are stored on
        // the item itself.
        Assert.Equal((companyId, unit, category, brand, rate, 10m, 25m, true), (item.CompanyId, item.UnitId, item.CategoryId, item.BrandId, item.GstRateId, item.OpeningQty, item.OpeningRate, item.IsActive));
        await Submit(client, "/Item", new() { ["id"] = item.Id.ToString(), ["isActive"] = "false" }, "/Item", "/Item/SetActive");
        Assert.False(await Db(db => db.Items.Where(i => i.Id == item.Id).Select(i => i.IsActive).SingleAsync()));
    }

    /// <summary>
    /// Sets the Main godown as the company default, creates an item with an opening of 10 at 500,
    /// then moves 8 of them to the Branch godown.
    /// </summary>
    [Fact]
    public async Task Opening_stock_of_a_new_item_is_valued_in_the_default_godown_and_can_be_transferred()
    {
        var (client, companyId, books) = await NewBooksClientAsync();
        long unit, main, branch;
        await using (var scope = factory.Scope())
        {
            var masters = scope.ServiceProvider.GetRequiredService<IMasterDataService>();
            unit = await masters.CreateUnitAsync(companyId, new CreateUnitRequest { Name = "Pieces", ShortName = "PCS" });
            main = await masters.CreateGodownAsync(companyId, new CreateGodownRequest { Name = "Main", Code = "MAIN" });
            branch = await masters.CreateGodownAsync(companyId, new CreateGodownRequest { Name = "Branch", Code = "BR" });
        }
        // Only DefaultGodownId is overridden. Every other settings field posts back the value the
        // page already shows.
        await Submit(client, $"/Company/Settings/{companyId}", new() { ["DefaultGodownId"] = main.ToString() }, $"/Company/Settings/{companyId}");
        await Submit(client, "/Item/Create", new() { ["Code"] = "OPN", ["Name"] = "Opening Widget", ["UnitId"] = unit.ToString(), ["OpeningQty"] = "10", ["OpeningRate"] = "500" }, "/Item");
        // The stock summary row must read 10.00 quantity, 500.00 rate and 5,000.00 value, which is
        // 10 × 500.
        Assert.Matches(@"Opening Widget</a></td>\s*<td>PCS</td>\s*<td class=""text-end"">10\.00</td>\s*<td class=""text-end"">500\.00</td>\s*<td class=""text-end"">5,000\.00</td>",
            await client.GetStringAsync("/Reporting/StockSummary"));
        var itemId = await Db(db => db.Items.Where(i => i.CompanyId == companyId && i.Code == "OPN").Select(i => i.Id).SingleAsync());
        await using (var scope = factory.Scope())
        {
            var transfers = scope.ServiceProvider.GetRequiredService<IStockTransferService>();
            var transfer = await transfers.CreateStockTransferAsync(new CreateStockTransferRequest
            {
                CompanyId = companyId, FinancialYearId = books.Year, TransferDate = new(2023, 6, 1), FromGodownId = main, ToGodownId = branch, Lines = [new() { ItemId = itemId, Qty = 8 }],
            }, 1);
            // The transfer is created and then posted. The cost-layer check below reads the state
            // after posting.
            await transfers.PostStockTransferAsync(transfer.Id, 1);
        }
        // Branch must hold exactly one cost layer, with 8 remaining at the opening rate of 500
        // carried over from Main.
        Assert.Equal((8m, 500m), await Db(db => db.StockCostLayers.Where(l => l.ItemId == itemId && l.GodownId == branch).Select(l => new ValueTuple<decimal, decimal>(l.QtyRemaining, l.Rate)).SingleAsync()));
    }

    [Fact]
    public async Task A_budget_without_its_ledger_is_refused_on_the_form_and_one_with_it_is_listed()
    {
        var (client, companyId, books) = await NewBooksClientAsync();
        // A refused form returns status 200 with its page, not a redirect, and Refused hands that
        // HTML back for checking.
        var page = await Refused(Submit(client, "/Budget/New", new() { ["Name"] = "No ledger", ["TargetType"] = "ledger" }));
        Assert.Contains("<li>Choose a ledger or an account group for the budget.</li>", page);
        // The refused submission saved nothing. The fresh company had no budgets before it, so
        // none may exist now.
        Assert.False(await Db(db => db.Budgets.AnyAsync(b => b.CompanyId == companyId)));
        // "MonthlyAmounts[0].Amount" is an indexed field name, and the form must render it or
        // Submit fails.
        await Submit(client, "/Budget/New", new() { ["Name"] = "Capital plan", ["TargetType"] = "ledger", ["LedgerId"] = books.Capital.ToString(), ["MonthlyAmounts[0].Amount"] = "1000" }, "/Budget");
        Assert.Contains("Capital plan", await client.GetStringAsync("/Budget"));
    }

    /// <summary>
    /// Covers the user lifecycle: create a viewer, suspend and restore them, reset their password
    /// and sign in with it, then delete them.
    /// </summary>
    [Fact]
    public async Task User_is_created_edited_given_a_new_password_and_deleted()
    {
        var client = await factory.SignInAsync();
        var username = "clerk" + U();
        var viewer = await Db(db => db.Roles.Where(r => r.Slug == "viewer").Select(r => r.Id).SingleAsync());
        await Submit(client, "/User/Create", new()
        {
            ["Username"] = username, ["FullName"] = "Desk Clerk", ["Email"] = username + "@example.test", ["Password"] = "first-pass-1", ["RoleId"] = viewer.ToString(),
        }, "/User");
        var id = await Db(db => db.Users.Where(u => u.Username == username).Select(u => u.Id).SingleAsync());
        // Status "1" is Suspended. RoleId is not overridden, so the scraped selected option keeps
        // the viewer role, and the assertion below checks that.
        await Submit(client, $"/User/Edit/{id}", new() { ["FullName"] = "Senior Clerk", ["Status"] = "1" }, "/User");
        var user = await Db(db => db.Users.SingleAsync(u => u.Id == id));
        Assert.Equal(("Senior Clerk", UserStatus.Suspended, viewer), (user.FullName, user.Status, user.RoleId));
        // The status is set back to "0" before the password reset, so the sign-in below uses an
        // account whose status is restored.
        await Submit(client, $"/User/Edit/{id}", new() { ["Status"] = "0" }, "/User");
        await Submit(client, $"/User/ResetPassword/{id}", new() { ["NewPassword"] = "reset-pass-2" }, "/User");
        // The returned client is discarded. The call signs in with the reset password, which is
        // the check.
        await factory.SignInAsync(username, "reset-pass-2");
        await Submit(client, "/User", new() { ["id"] = id.ToString() }, "/User", "/User/Delete");
        // Deleting is soft: the row remains with DeletedAt set, and the list no longer shows the
        // username.
        Assert.NotNull(await Db(db => db.Users.Where(u => u.Id == id).Select(u => u.DeletedAt).SingleAsync()));
        Assert.DoesNotContain(username, await client.GetStringAsync("/User"));
    }

    [Fact]
    public async Task Roles_are_listed_with_their_permissions()
    {
        var client = await factory.SignInAsync();
        var viewer = await Db(db => db.Roles.Where(r => r.Slug == "viewer").Select(r => r.Id).SingleAsync());
        Assert.Contains($"href=\"/Role/Details/{viewer}\"", await client.GetStringAsync("/Role"));
        var details = await client.GetStringAsync($"/Role/Details/{viewer}");
        // The viewer role's details must include "report.view" and exclude "company.manage".
        Assert.Contains("report.view", details);
        Assert.DoesNotContain("company.manage", details);
    }

    /// <summary>Each list's Index holds its create form; "{u}" stands for a unique suffix, which the list must then show.</summary>
    [Theory]
    [InlineData("ItemCategory", "Name=Category {u}")]
    [InlineData("Brand", "Name=Brand {u}|Code=B{u}|Description=House brand")]
    [InlineData("Unit", "Name=Unit {u}|ShortName=U{u}|DecimalPlaces=2")]
    [InlineData("Godown", "Name=Godown {u}|Code=G{u}")]
    [InlineData("Branch", "Name=Branch {u}|Code=BR{u}")]
    [InlineData("GstRate", "Name=GST {u}|Rate=12|CessRate=1|EffectiveFrom=2025-04-01")]
    [InlineData("PaymentTerm", "Name=Net {u}|Days=45")]
    [InlineData("PaymentMode", "Name=Mode {u}|RequiresChequeDetails=true")]
    [InlineData("CostCentre", "Name=Centre {u}")]
    [InlineData("TdsSection", "SectionCode=S{u}|NatureOfPayment=Contract work|Rate=2|ThresholdAmount=30000|EffectiveFrom=2025-04-01")]
    [InlineData("TcsCategory", "CategoryCode=T{u}|Description=Scrap sale|Rate=1|ThresholdAmount=50000|EffectiveFrom=2025-04-01")]
    public async Task A_master_list_entry_is_created_through_its_Index_form(string master, string fields)
    {
        var client = await DemoClientAsync();
        // The suffix is cut to six characters, so for example "G" plus the suffix makes a
        // seven-character code.
        var u = U()[..6];
        // "Name=Unit {u}|ShortName=U{u}|DecimalPlaces=2" becomes three pairs. Split('=', 2) cuts
        // only at the first equals sign, and ToDictionary throws if a row repeats a key.
        var set = fields.Split('|').Select(f => f.Replace("{u}", u).Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        // Each index page carries a create form that posts to /{master}/Create and redirects back
        // to the index.
        await Submit(client, $"/{master}", set, $"/{master}", $"/{master}/Create");
        var page = await client.GetStringAsync($"/{master}");
        Assert.Contains("alert-success", page);
        // The first field of every data row carries the suffix, so seeing its value proves the new
        // entry is listed.
        Assert.Contains(set.First().Value, page);
    }

    [Fact]
    public async Task The_forms_show_the_refusals_beside_their_fields()
    {
        var client = await DemoClientAsync();
        // The first numeric option value on the item create page is taken and sent as the UnitId.
        var unitId = Regex.Match(await client.GetStringAsync("/Item/Create"), @"<option value=""(\d+)"">").Groups[1].Value;
        var code = "DUP" + U();
        var item = new Dictionary<string, string> { ["Code"] = code, ["Name"] = "First", ["UnitId"] = unitId };
        await Submit(client, "/Item/Create", item, "/Item");
        // The copy keeps the same code and changes only the name, so the second create must be
        // refused as a duplicate.
        var page = await Refused(Submit(client, "/Item/Create", new(item) { ["Name"] = "Second" }));
        Assert.Contains("validation-summary-errors\"><ul><li>An item with this code or barcode already exists.</li>", page);
        Assert.Equal(1, await Db(db => db.Items.CountAsync(i => i.Code == code)));
        // An empty AccountGroupId must yield a non-empty message in the span tied to that field,
        // not only in the summary.
        page = await Refused(Submit(client, "/Ledger/Create", new() { ["Code"] = code, ["Name"] = "No group", ["AccountGroupId"] = "" }));
        Assert.Matches(@"field-validation-error"" data-valmsg-for=""AccountGroupId"" data-valmsg-replace=""true"">[^<]+</span>", page);
        Assert.False(await Db(db => db.Ledgers.AnyAsync(l => l.Code == code)));
        var username = "short" + U();
        var viewer = await Db(db => db.Roles.Where(r => r.Slug == "viewer").Select(r => r.Id).SingleAsync());
        // A five-character password is under the eight-character minimum named in the expected
        // message.
        page = await Refused(Submit(client, "/User/Create", new()
        {
            ["Username"] = username, ["FullName"] = "Short Pass", ["Email"] = username + "@example.test", ["Password"] = "short", ["RoleId"] = viewer.ToString(),
        }));
        Assert.Contains(@"data-valmsg-for=""Password"" data-valmsg-replace=""true"">Password must be at least 8 characters</span>", page);
        Assert.False(await Db(db => db.Users.AnyAsync(u => u.Username == username)));
    }

    /// <summary>
    /// Takes a Submit call made without an expected redirect and requires status 200. A refused
    /// form is rendered again in place, and its HTML is returned for the error checks.
    /// </summary>
    private static async Task<string> Refused(Task<HttpResponseMessage> post)
    {
        var response = await post;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    // ---- helpers ----

    /// <summary>Reads the form posting to <paramref name="action"/> (default: <paramref name="page"/>) on <paramref name="page"/> with every field a browser would send, sets the given fields (which the form must have) and posts it.</summary>
    private static async Task<HttpResponseMessage> Submit(HttpClient client, string page, Dictionary<string, string> set, string? redirect = null, string? action = null)
    {
        // Most pages post to themselves. Index pages that hold several forms pass the action to
        // choose one.
        action ??= page;
        var html = await client.GetStringAsync(page);
        // Matches the first form whose action attribute equals the action exactly. Singleline lets
        // the lazy body span lines, and the match stops at the first closing form tag.
        var form = Regex.Match(html, $"<form[^>]*action=\"{Regex.Escape(action)}\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
        Assert.True(form.Success, $"{page} has no form posting to {action}");
        var fields = new Dictionary<string, string>();
        // Each match is an input tag, a select (opening tag in group 1, options in group 2) or a
        // textarea (opening tag in group 3, content in group 4).
        foreach (Match m in Regex.Matches(form.Groups[1].Value, @"<input\b[^>]*>|(<select\b[^>]*>)(.*?)</select>|(<textarea\b[^>]*>)(.*?)</textarea>", RegexOptions.Singleline))
        {
            // Attributes are always read from the opening tag, whichever of the three kinds
            // matched.
            var a = Attrs(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Value);
            if (!a.TryGetValue("name", out var name)) continue;
            if (m.Groups[2].Success)
            {
                var options = Regex.Matches(m.Groups[2].Value, @"<option\b[^>]*>").Select(o => Attrs(o.Value)).ToList();
                // The option marked selected wins, otherwise the first option, as a browser would
                // choose. An empty select adds nothing.
                var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.FirstOrDefault();
                // TryAdd keeps the first field of each name. A checked checkbox's "true" therefore
                // beats its later hidden "false", and an unchecked checkbox leaves only the hidden
                // "false".
                if (chosen is not null) fields.TryAdd(name, chosen.GetValueOrDefault("value") ?? "");
            }
            else if (m.Groups[4].Success) fields.TryAdd(name, WebUtility.HtmlDecode(m.Groups[4].Value.TrimStart('\r', '\n')));
            else if (a.GetValueOrDefault("type") is not ("checkbox" or "radio" or "file") || a.ContainsKey("checked")) fields.TryAdd(name, a.GetValueOrDefault("value") ?? "");
        }
        foreach (var (key, value) in set)
        {
            // Overriding a field the form lacks fails at once, so a renamed or missing field shows
            // up as such rather than as a confusing server result.
            Assert.True(fields.ContainsKey(key), $"the form posting to {action} has no field {key}");
            fields[key] = value;
        }
        var response = await client.PostAsync(action, new FormUrlEncodedContent(fields));
        if (redirect is not null)
            Assert.True(response.StatusCode == HttpStatusCode.Redirect && response.Headers.Location!.OriginalString == redirect,
                $"{action} answered {(int)response.StatusCode} {response.Headers.Location}: {Regex.Match(await response.Content.ReadAsStringAsync(), "<main>(.*?)</main>", RegexOptions.Singleline).Groups[1].Value}");
        return response;
    }

    /// <summary>
    /// Skip(1) drops the tag name itself. `&lt;option value="5" selected&gt;` becomes value "5" and
    /// selected "". Only double-quoted values are read, the first occurrence of a repeated
    /// attribute wins, and values are HTML-decoded.
    /// </summary>
    private static Dictionary<string, string> Attrs(string tag) =>
        Regex.Matches(tag, @"([\w-]+)(?:=""([^""]*)"")?").Skip(1).GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));

    private async Task<T> Db<T>(Func<FinanceDbContext, Task<T>> query)
    {
        // Each query gets a new scope and context, so it reads what was saved rather than entities
        // cached by an earlier query.
        await using var scope = factory.Scope();
        return await query(scope.ServiceProvider.GetRequiredService<FinanceDbContext>());
    }

    /// <summary>
    /// The demo company is found by its seeded name, and SingleAsync requires exactly one match.
    /// </summary>
    private Task<long> DemoCompanyIdAsync() => Db(db => db.Companies.Where(c => c.Name == "Demo Company Pvt Ltd").Select(c => c.Id).SingleAsync());

    private async Task<HttpClient> DemoClientAsync()
    {
        var client = await factory.SignInAsync();
        await SwitchAsync(client, await DemoCompanyIdAsync());
        return client;
    }

    /// <summary>
    /// Switching posts the company id and must redirect to the site root.
    /// </summary>
    private static Task SwitchAsync(HttpClient client, long companyId) =>
        AppFactory.PostFormAsync(client, "/Company/Switch", new() { ["companyId"] = companyId.ToString() }, "/");

    /// <summary>A client switched to a new company with the books below.</summary>
    private async Task<(HttpClient, long, Books)> NewBooksClientAsync()
    {
        long companyId;
        // The company is created through the service, not the form, and its scope closes before
        // the books are arranged in a scope of their own.
        await using (var scope = factory.Scope())
            companyId = await scope.ServiceProvider.GetRequiredService<ICompanySetupService>().CreateCompanyAsync(new CreateCompanyRequest { Name = "Setup Co " + U(), StateCode = "27" }, null);
        var books = await ArrangeBooksAsync(companyId);
        var client = await factory.SignInAsync();
        // The client is switched only after the books exist, so pages open on a company that
        // already has a year and ledgers.
        await SwitchAsync(client, companyId);
        return (client, companyId, books);
    }

    /// <summary>
    /// Ids of the 2023-24 year, the Assets group, and the Bank and Capital ledgers. The Capital
    /// group's id is not kept.
    /// </summary>
    private sealed record Books(long Year, long AssetGroup, long Bank, long Capital);

    /// <summary>Year 2023-24 with an asset and a capital ledger opened at 700 each side.</summary>
    private async Task<Books> ArrangeBooksAsync(long companyId)
    {
        await using var scope = factory.Scope();
        var setup = scope.ServiceProvider.GetRequiredService<ICompanySetupService>();
        // The year runs from 1 April 2023 to 31 March 2024. The journal, lock and invoice dates in
        // the tests fall inside it.
        var year = await setup.CreateFinancialYearAsync(companyId, new() { Code = "2023-24", StartDate = new(2023, 4, 1), EndDate = new(2024, 3, 31) });
        var assets = await setup.CreateAccountGroupAsync(companyId, new() { Name = "Assets", Nature = AccountNature.Asset }, null);
        var capitalGroup = await setup.CreateAccountGroupAsync(companyId, new() { Name = "Capital", Nature = AccountNature.Equity }, null);
        var bank = await setup.CreateLedgerAsync(companyId, new() { Code = "BANK", Name = "Bank", AccountGroupId = assets, LedgerType = LedgerType.Bank }, null);
        var capital = await setup.CreateLedgerAsync(companyId, new() { Code = "CAP", Name = "Capital", AccountGroupId = capitalGroup, LedgerType = LedgerType.General }, null);
        // The 700 Dr on Bank matches the 700 Cr on Capital, so the opening trial balance balances,
        // as the carry-forward message expects.
        await setup.SetLedgerOpeningBalanceAsync(companyId, year, bank, 700, BalanceType.Debit);
        await setup.SetLedgerOpeningBalanceAsync(companyId, year, capital, 700, BalanceType.Credit);
        return new Books(year, assets, bank, capital);
    }

    private async Task JournalAsync(long companyId, Books books, DateOnly date)
    {
        await using var scope = factory.Scope();
        // A balanced JOURNAL voucher of 5 Dr Bank and 5 Cr Capital on the given date. Service
        // refusals, such as a locked period, propagate to the caller as exceptions.
        await scope.ServiceProvider.GetRequiredService<IVoucherService>().CreateVoucherAsync(new CreateVoucherRequest
        {
            CompanyId = companyId, FinancialYearId = books.Year, VoucherTypeCode = "JOURNAL", VoucherDate = date,
            Entries = [new() { LedgerId = books.Bank, EntryType = BalanceType.Debit, Amount = 5 }, new() { LedgerId = books.Capital, EntryType = BalanceType.Credit, Amount = 5 }],
        }, 1);
    }
}
