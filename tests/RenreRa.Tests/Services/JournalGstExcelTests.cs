/*
 * Exercises recurring journals, the GSTR-1 JSON builder and the Excel export against the seeded
 * demo company rather than a company of their own. DemoAsync looks up that company, its 2025-26
 * year and the system user. LedgerAsync and TradingSetupAsync add masters named with a
 * per-instance tag, so rows from different tests and runs stay apart. Because the demo company is
 * shared, the GSTR-1 checks are narrowed by a fresh customer GSTIN and a random HSN code instead
 * of by totals across the whole period.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Services;

/// <summary>Recurring journals, the GSTR-1 JSON and the Excel export, on the seeded demo company.</summary>
[Collection(nameof(AppCollection))]
public sealed class JournalGstExcelTests(AppFactory factory)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own tag.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

    [Fact]
    public async Task Generating_a_recurring_journal_posts_a_balanced_voucher_and_moves_the_next_date()
    {
        await using var scope = factory.Scope();
        var sp = scope.ServiceProvider;
        var (db, company, fy, userId) = await DemoAsync(sp);
        var journals = sp.GetRequiredService<IJournalService>();
        // LedgerAsync names this ledger "Rent " plus the tag, which the detail check below looks
        // for.
        var rent = await LedgerAsync(sp, company, "Indirect Expenses", "RENT", LedgerType.General, userId);
        var cash = (await sp.GetRequiredService<ICompanySetupService>().ListLedgersAsync(company.Id)).Single(l => l.Code == "CASH").Id;
        var request = new CreateRecurringJournalRequest
        {
            CompanyId = company.Id, FinancialYearId = fy.Id, Name = "Rent " + _tag, Frequency = RecurringJournalFrequency.Monthly,
            StartDate = new DateOnly(2025, 5, 31), AutoPost = true, Narration = "Monthly rent",
            TemplateEntries = [new() { LedgerId = rent, EntryType = BalanceType.Debit, Amount = 1000m }, new() { LedgerId = cash, EntryType = BalanceType.Credit, Amount = 1000m }],
        };
        // A template of 1,000 debit against 900 credit must be rejected. The copy made with "with"
        // leaves the balanced request intact for the real create below.
        await Assert.ThrowsAsync<AccountingException>(() => journals.CreateRecurringJournalAsync(request with
        {
            TemplateEntries = [request.TemplateEntries[0], request.TemplateEntries[1] with { Amount = 900m }],
        }, userId));
        var id = await journals.CreateRecurringJournalAsync(request, userId);

        // Each call generates one occurrence and moves the journal's next run date forward.
        var first = await journals.GenerateNextOccurrenceAsync(id, userId);
        var second = await journals.GenerateNextOccurrenceAsync(id, userId);

        // The start falls on the 31st, so the second run lands on the 30th of the shorter month,
        // and the next date returns to the 31st; the day of month is not lost to that clamp.
        Assert.Equal((new DateOnly(2025, 5, 31), true), (first.RunDate, first.Posted));
        Assert.Equal(new DateOnly(2025, 6, 30), second.RunDate);
        foreach (var run in new[] { first, second })
        {
            // AsNoTracking reads the stored voucher rather than any copy the services left tracked
            // in this context.
            var voucher = await db.Vouchers.AsNoTracking().SingleAsync(v => v.Id == run.VoucherId);
            var entries = await db.VoucherEntries.AsNoTracking().Where(e => e.VoucherId == run.VoucherId).ToListAsync();
            Assert.Equal(VoucherStatus.Posted, voucher.Status);
            Assert.Equal(run.RunDate, voucher.VoucherDate);
            Assert.Equal((1000m, 1000m), (voucher.TotalDebit, voucher.TotalCredit));
            Assert.Equal(entries.Where(e => e.EntryType == BalanceType.Debit).Sum(e => e.Amount), entries.Where(e => e.EntryType == BalanceType.Credit).Sum(e => e.Amount));
        }
        var detail = await journals.GetRecurringJournalWithRunsAsync(id);
        // After two monthly runs the next date is a third month on, and the last generated date is
        // the second run's date.
        Assert.Equal(new DateOnly(2025, 7, 31), detail!.Journal.NextRunDate);
        Assert.Equal(new DateOnly(2025, 6, 30), detail.Journal.LastGeneratedDate);
        Assert.Equal(2, detail.Runs.Count);
        Assert.Contains(detail.Entries, e => e.LedgerName == "Rent " + _tag);
        Assert.Contains(await journals.ListRecurringJournalsAsync(company.Id, fy.Id), j => j.Id == id);
    }

    [Fact]
    public async Task Gstr1_totals_match_the_posted_invoices_of_the_period_and_leave_out_other_periods()
    {
        await using var scope = factory.Scope();
        var sp = scope.ServiceProvider;
        var (db, company, fy, userId) = await DemoAsync(sp);
        var masters = sp.GetRequiredService<IMasterDataService>();
        var (itemId, godownId, hsn) = await TradingSetupAsync(sp, db, company, userId);
        var supplier = await masters.CreateSupplierAsync(company.Id, new CreatePartyRequest { Code = "S" + _tag, Name = "Supplier " + _tag, StateCode = "21" }, userId);
        // A random GSTIN for the new customer lets the B2B section be narrowed to this test's
        // invoices, although other tests post to the same company.
        var gstin = $"21ABCDE{Random.Shared.Next(1000, 9999)}F1Z5";
        var customer = await masters.CreateCustomerAsync(company.Id, new CreatePartyRequest { Code = "C" + _tag, Name = "Customer " + _tag, StateCode = "21", Gstin = gstin }, userId);

        var purchases = sp.GetRequiredService<IPurchaseInvoiceService>();
        // Twenty units are bought first so the nine units sold have stock.
        var purchase = await purchases.CreatePurchaseInvoiceAsync(new CreatePurchaseInvoiceRequest
        {
            CompanyId = company.Id, FinancialYearId = fy.Id, InvoiceDate = new DateOnly(2025, 8, 1), SupplierLedgerId = supplier.LedgerId,
            SupplierInvoiceNumber = "P" + _tag, GodownId = godownId, Lines = [new() { ItemId = itemId, Qty = 20m, Rate = 100m }],
        }, userId);
        await purchases.PostPurchaseInvoiceAsync(purchase.Id, userId, new PostPurchaseInvoiceOptions());

        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        async Task<long> SellAsync(DateOnly date, decimal qty)
        {
            var created = await sales.CreateSalesInvoiceAsync(new CreateSalesInvoiceRequest
            {
                CompanyId = company.Id, FinancialYearId = fy.Id, InvoiceDate = date, CustomerLedgerId = customer.LedgerId, GodownId = godownId,
                Lines = [new() { ItemId = itemId, Qty = qty, Rate = 250.50m }],
            }, userId);
            await sales.PostSalesInvoiceAsync(created.Id, userId, new PostSalesInvoiceOptions());
            return created.Id;
        }
        // Two sales fall inside the return period and one on the first day after it.
        var september = new[] { await SellAsync(new DateOnly(2025, 9, 2), 2m), await SellAsync(new DateOnly(2025, 9, 30), 3m) };
        var october = await SellAsync(new DateOnly(2025, 10, 1), 4m);

        // The GSTIN and period code passed here are checked at the end to be echoed into the JSON
        // unchanged.
        var gstr1 = await sp.GetRequiredService<IGstFilingService>().BuildGstr1JsonAsync(
            company.Id, fy.Id, "21AAAAA0000A1Z5", "092025", new DateOnly(2025, 9, 1), new DateOnly(2025, 9, 30));

        var posted = await db.SalesInvoices.AsNoTracking().Where(i => september.Contains(i.Id)).ToListAsync();
        Assert.All(posted, i => Assert.Equal(VoucherStatus.Posted, i.Status));
        var invoices = gstr1.B2b.Single(b => b.Ctin == gstin).Invoices;
        Assert.Equal(posted.Select(i => i.InvoiceNumber).Order(), invoices.Select(i => i.Number).Order());
        // Totals are compared with the stored invoice columns rather than with worked constants,
        // so any rounding is done only by the services.
        Assert.Equal(posted.Sum(i => i.GrandTotal), invoices.Sum(i => i.Value));
        Assert.Equal(posted.Sum(i => i.TaxableTotal), invoices.SelectMany(i => i.Items).Sum(i => i.Detail.Taxable));
        Assert.Equal(posted.Sum(i => i.CgstTotal), invoices.SelectMany(i => i.Items).Sum(i => i.Detail.Cgst));
        Assert.Equal(posted.Sum(i => i.SgstTotal), invoices.SelectMany(i => i.Items).Sum(i => i.Detail.Sgst));
        Assert.All(invoices.SelectMany(i => i.Items), i => Assert.Equal(18m, i.Detail.Rate));
        var octoberNumber = await db.SalesInvoices.Where(i => i.Id == october).Select(i => i.InvoiceNumber).SingleAsync();
        Assert.DoesNotContain(gstr1.B2b.SelectMany(b => b.Invoices), i => i.Number == octoberNumber);
        // The random HSN code selects this test's summary row among the period's other items.
        var hsnRow = gstr1.Hsn.Data.Single(h => h.HsnSac == hsn);
        // The HSN row adds the 2 and 3 units of the two in-period sales, giving 5.
        Assert.Equal((5m, posted.Sum(i => i.TaxableTotal)), (hsnRow.Qty, hsnRow.Taxable));
        Assert.Equal(("21AAAAA0000A1Z5", "092025"), (gstr1.Gstin, gstr1.ReturnPeriod));
    }

    [Fact]
    public async Task The_excel_export_opens_with_closedxml_and_holds_the_rows_sent()
    {
        await using var scope = factory.Scope();
        // A title, a header row and two data rows of preformatted text.
        var bytes = await scope.ServiceProvider.GetRequiredService<IExcelExportService>().BuildExcelBufferAsync(
            "Trial balance: FY/2025", ["Ledger", "Debit", "Credit"], [["Cash", "1,000.00", ""], ["Capital", "", "1,000.00"]]);

        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        var sheet = workbook.Worksheets.Single();
        // Every used row is read back as text and must match the strings sent exactly; Contains
        // leaves the header and data rows free to sit on any row.
        var used = sheet.RangeUsed()!.Rows().Select(r => r.Cells().Select(c => c.GetString()).ToList()).ToList();
        Assert.Contains(used, r => r.SequenceEqual(["Ledger", "Debit", "Credit"]));
        Assert.Contains(used, r => r.SequenceEqual(["Cash", "1,000.00", ""]));
        Assert.Contains(used, r => r.SequenceEqual(["Capital", "", "1,000.00"]));
        // The title must sit in the first cell, above the header.
        Assert.Equal("Trial balance: FY/2025", sheet.Cell(1, 1).GetString());
    }

    private static async Task<(FinanceDbContext, Company, FinancialYear, long)> DemoAsync(IServiceProvider sp)
    {
        var db = sp.GetRequiredService<FinanceDbContext>();
        // SingleAsync requires exactly one seeded company of this name and one year with this
        // code.
        var company = await db.Companies.SingleAsync(c => c.Name == "Demo Company Pvt Ltd");
        var fy = await db.FinancialYears.SingleAsync(f => f.CompanyId == company.Id && f.Code == "2025-26");
        var userId = await db.Users.Where(u => u.IsSystem).Select(u => u.Id).FirstAsync();
        return (db, company, fy, userId);
    }

    private async Task<long> LedgerAsync(IServiceProvider sp, Company company, string group, string code, LedgerType type, long userId)
    {
        // The group is found by name within the company, so exactly one such group must exist.
        var groupId = await sp.GetRequiredService<FinanceDbContext>().AccountGroups.Where(g => g.CompanyId == company.Id && g.Name == group).Select(g => g.Id).SingleAsync();
        return await sp.GetRequiredService<ICompanySetupService>().CreateLedgerAsync(company.Id, new CreateLedgerRequest
        {
            AccountGroupId = groupId, Code = code + _tag, Name = code[..1] + code[1..].ToLowerInvariant() + " " + _tag, LedgerType = type,
        }, userId);
    }

    /// <summary>Fills the demo company's unset posting ledgers and adds an 18% item with its own HSN code and a godown.</summary>
    private async Task<(long ItemId, long GodownId, string Hsn)> TradingSetupAsync(IServiceProvider sp, FinanceDbContext db, Company company, long userId)
    {
        // Keys are ledger codes, so the seeded output tax and round-off ledgers must exist under
        // these codes or the lookups below throw; duplicate codes would make ToDictionaryAsync
        // throw too.
        var ledgers = await db.Ledgers.Where(l => l.CompanyId == company.Id).ToDictionaryAsync(l => l.Code, l => l.Id);
        // ??= fills only ledgers the company lacks. The company entity is tracked, so
        // SaveChangesAsync below writes them.
        company.SalesLedgerId ??= await LedgerAsync(sp, company, "Direct Income", "SALES", LedgerType.General, userId);
        company.PurchaseLedgerId ??= await LedgerAsync(sp, company, "Direct Expenses", "PURCHASE", LedgerType.General, userId);
        company.CogsLedgerId ??= await LedgerAsync(sp, company, "Direct Expenses", "COGS", LedgerType.General, userId);
        company.InventoryLedgerId ??= await LedgerAsync(sp, company, "Other Current Assets", "STOCK", LedgerType.General, userId);
        company.InputCgstLedgerId ??= await LedgerAsync(sp, company, "Duties & Taxes", "CGSTIN", LedgerType.General, userId);
        company.InputSgstLedgerId ??= await LedgerAsync(sp, company, "Duties & Taxes", "SGSTIN", LedgerType.General, userId);
        company.InputIgstLedgerId ??= await LedgerAsync(sp, company, "Duties & Taxes", "IGSTIN", LedgerType.General, userId);
        company.OutputCgstLedgerId ??= ledgers["CGST-OUT"];
        company.OutputSgstLedgerId ??= ledgers["SGST-OUT"];
        company.OutputIgstLedgerId ??= ledgers["IGST-OUT"];
        company.RoundOffLedgerId ??= ledgers["ROUND-OFF"];
        await db.SaveChangesAsync();

        var masters = sp.GetRequiredService<IMasterDataService>();
        var rate = await masters.CreateGstRateAsync(company.Id, new CreateGstRateRequest { Name = "GST 18 " + _tag, Rate = 18m, TaxCategory = TaxCategory.Taxable });
        var unit = await masters.CreateUnitAsync(company.Id, new CreateUnitRequest { Name = "Piece " + _tag, ShortName = "P" + _tag });
        // An eight-digit random code keeps this item's HSN row apart from the rows of other tests'
        // items.
        var hsn = Random.Shared.Next(10000000, 99999999).ToString();
        var item = await masters.CreateItemAsync(company.Id, new CreateItemRequest { Code = "I" + _tag, Name = "Item " + _tag, UnitId = unit, HsnSac = hsn, GstRateId = rate }, userId);
        var godown = await masters.CreateGodownAsync(company.Id, new CreateGodownRequest { Name = "Godown " + _tag, Code = "G" + _tag });
        return (item, godown, hsn);
    }
}
