/*
 * Checks the outstanding, ageing, register, item-wise and profitability figures against a company
 * built by ReportScenario, so every expected number traces back to the documents BuildAsync posts.
 * Tests that only read call ReportScenario.GetAsync and share one company per database. Tests that
 * add documents call BuildAsync for a fresh company, so their extra rows cannot shift the shared
 * figures. Most tests compare a service result both with a hand-worked constant and with a raw SQL
 * query run through Sql, which reads the stored tables and their lowercase status text directly.
 * PostDocumentAsync adds one-unit sales or bills to any financial year of a scenario's company.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.FixedAssets;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Reports;

/// <summary>The rules AnalyticsService, ReportingService and OutstandingService compute, checked against the stored rows.</summary>
[Collection(nameof(AppCollection))]
public sealed class ReportRulesTests(AppFactory factory)
{
    [Fact]
    public async Task Outstanding_counts_the_part_receipt_and_leaves_out_the_cancelled_invoice()
    {
        // The shared scenario is only read here, so the constants below hold only while no test
        // adds documents to it.
        var s = await ReportScenario.GetAsync(factory);
        await using var scope = factory.Scope();
        var outstanding = scope.ServiceProvider.GetRequiredService<IOutstandingService>();

        // includeSettled is true, so a fully paid invoice would still be listed; the single row
        // therefore shows that cancelled sale B is left out, not that it was filtered as settled.
        var customerRows = await outstanding.ListCustomerOutstandingAsync(s.CompanyId, s.FyId, s.CustomerId, includeSettled: true);
        var supplierRows = await outstanding.ListSupplierOutstandingAsync(s.CompanyId, s.FyId, s.SupplierId, includeSettled: true);

        var row = Assert.Single(customerRows);
        // 590 is 2 × 250 plus 18% GST; the posted receipt allocated 200 to it, leaving 390.
        Assert.Equal((s.SaleA.Id, 590m, 200m, 390m), (row.Id, row.GrandTotal, row.SettledAmount, row.Outstanding));
        // The purchase was 20 × 100 plus 18% GST, or 2,360, with 1,000 paid against it, so 1,360
        // remains.
        Assert.Equal((s.Purchase.Id, 1360m), (Assert.Single(supplierRows).Id, supplierRows[0].Outstanding));
        var (a, b) = ((await outstanding.GetInvoiceOutstandingAsync(s.SaleA.Id))!, (await outstanding.GetInvoiceOutstandingAsync(s.SaleB.Id))!);
        // Statuses come back as lowercase text, and a row is still returned for cancelled sale B.
        Assert.Equal((390m, "posted", "cancelled"), (a.Outstanding, a.Status, b.Status));
        // The same figure straight from the stored rows, statuses as the lowercase text they are kept in.
        Assert.Equal([390m], await Sql<decimal>(scope, $@"SELECT si.grand_total - COALESCE((SELECT SUM(ra.allocated_amount) FROM tbl_fin_receipt_allocation ra
            JOIN tbl_fin_receipt r ON r.id = ra.receipt_id AND r.status = 'posted' WHERE ra.sales_invoice_id = si.id), 0) AS Value
            FROM tbl_fin_sales_invoice si WHERE si.customer_ledger_id = {s.CustomerId} AND si.status = 'posted'"));
    }

    /// <summary>As of 12 June neither the receipt (20 June) nor the payment (25 June) had been made.</summary>
    [Theory]
    [InlineData("2025-06-12", "Current", 590, "1-15", 2360)]
    [InlineData("2025-07-20", "16-45", 390, "16-45", 1360)]
    [InlineData("2025-07-28", "16-45", 390, "46+", 1360)]
    public async Task Ageing_buckets_come_from_the_company_setting_and_count_the_documents_of_the_as_of_date(string asOf, string customerBucket, decimal customerAmount,
        string supplierBucket, decimal supplierAmount)
    {
        var s = await ReportScenario.GetAsync(factory);
        await using var scope = factory.Scope();
        var outstanding = scope.ServiceProvider.GetRequiredService<IOutstandingService>();
        var date = DateOnly.Parse(asOf);

        // With buckets [15,45], sale A is not yet due at the first as-of date, and the later
        // receipt has not yet cut it, so all 590 is Current. At the second date it is 34 days past
        // due and 390 falls in 16-45. The purchase is 3 days past due at the first date, so 2,360
        // falls in 1-15; it is then 41 and 49 days past due at 1,360, in 16-45 and 46+.
        var customers = await outstanding.GetCustomerAgeingAsync(s.CompanyId, s.FyId, date);
        var suppliers = await outstanding.GetSupplierAgeingAsync(s.CompanyId, s.FyId, date);

        // The bucket edges are the JSON array BuildAsync stores on the company, and the four
        // labels follow from those two edges.
        Assert.Equal(["[15,45]"], await Sql<string>(scope, $"SELECT ageing_buckets AS Value FROM tbl_fin_company WHERE id = {s.CompanyId}"));
        Assert.Equal(["Current", "1-15", "16-45", "46+"], customers.BucketLabels);
        // Every label must be present, with zero in all but the expected bucket; a missing or
        // extra key fails the dictionary comparison.
        Assert.Equal(customers.BucketLabels.ToDictionary(l => l, l => l == customerBucket ? customerAmount : 0m), Assert.Single(customers.Rows).Buckets);
        Assert.Equal(suppliers.BucketLabels.ToDictionary(l => l, l => l == supplierBucket ? supplierAmount : 0m), Assert.Single(suppliers.Rows).Buckets);
    }

    [Fact]
    public async Task Register_filters_and_item_cost_select_the_stored_rows_and_leave_out_the_cancelled_invoice()
    {
        var s = await ReportScenario.GetAsync(factory);
        await using var scope = factory.Scope();
        var reporting = scope.ServiceProvider.GetRequiredService<IReportingService>();

        // For each status the service rows must be exactly the stored ids with that status, no
        // more and no fewer.
        foreach (var status in new[] { VoucherStatus.Posted, VoucherStatus.Cancelled })
        {
            var rows = await reporting.GetSalesRegisterAsync(s.CompanyId, s.FyId, null, null, status, default);
            // The status is an interpolated value, so SqlQuery sends it as a parameter; it is
            // lowercased to match the stored text.
            var stored = await Sql<long>(scope, $"SELECT id AS Value FROM tbl_fin_sales_invoice WHERE company_id = {s.CompanyId} AND status = {status.ToString().ToLowerInvariant()}");
            Assert.Equal(stored.Order(), rows.Select(r => r.Id).Order());
        }
        // Pins the cancelled set to sale B alone, so the loop cannot pass by comparing two empty
        // lists.
        Assert.Equal([s.SaleB.Id], await Sql<long>(scope, $"SELECT id AS Value FROM tbl_fin_sales_invoice WHERE company_id = {s.CompanyId} AND status = 'cancelled'"));

        var item = Assert.Single(await reporting.GetItemWiseReportAsync(s.CompanyId, s.FyId, null, null));
        // Cost is rebuilt from the stock-layer consumption recorded against posted sales, so the
        // join on status drops whatever cancelled sale B consumed.
        var cost = await Sql<decimal>(scope, $@"SELECT SUM(c.qty * c.rate) AS Value FROM tbl_fin_stock_layer_consumption c JOIN tbl_fin_sales_invoice si ON si.id = c.reference_id
            WHERE c.reference_type = 'sales_invoice' AND si.status = 'posted' AND si.company_id = {s.CompanyId}");
        // Only sale A counts: 2 units for 500, drawn at the purchase rate of 100 for 200 of cost,
        // which leaves 300 of profit.
        Assert.Equal((2m, 500m, 200m, 300m), (item.SalesQty, item.SalesValue, item.Cogs, item.GrossProfit));
        Assert.Equal([item.Cogs], cost);
    }

    [Theory]
    [InlineData(ProfitabilityGroupBy.Item)]
    [InlineData(ProfitabilityGroupBy.Category)]
    [InlineData(ProfitabilityGroupBy.Customer)]
    [InlineData(ProfitabilityGroupBy.Invoice)]
    public async Task Profitability_groups_the_posted_sales_by_each_axis(ProfitabilityGroupBy groupBy)
    {
        var s = await ReportScenario.GetAsync(factory);
        await using var scope = factory.Scope();

        var rows = await scope.ServiceProvider.GetRequiredService<IAnalyticsService>().GetProfitabilityAsync(s.CompanyId, s.FyId, groupBy, null, null);

        // The array is indexed by the enum's numeric value, so its order must follow
        // ProfitabilityGroupBy's values: item, category, customer, invoice.
        var (id, name) = new[] { (s.ItemId, s.Item), (s.CategoryId, "Category " + s.Tag), (s.CustomerId, s.Customer), (s.SaleA.Id, s.SaleA.Number) }[(int)groupBy];
        // The scenario has one item, one category, one customer and one posted invoice, so each
        // axis must give one row; cancelled sale B must not add a second.
        var row = Assert.Single(rows);
        Assert.Equal((id, name, 500m, 200m, 300m), (row.Id, row.Name, row.Revenue, row.Cost, row.Profit));
        // Revenue is the taxable value of posted lines before GST, which is why it is 500 and not
        // 590.
        Assert.Equal([row.Revenue], await Sql<decimal>(scope, $@"SELECT SUM(i.taxable_value) AS Value FROM tbl_fin_sales_invoice_item i JOIN tbl_fin_sales_invoice si ON si.id = i.invoice_id
            WHERE si.company_id = {s.CompanyId} AND si.status = 'posted'"));
    }

    [Fact]
    public async Task An_invoice_and_a_bill_without_a_due_date_age_from_their_own_date()
    {
        // A fresh company, so the two extra documents leave the figures that other tests read from
        // the shared scenario unchanged.
        var s = await ReportScenario.BuildAsync(factory);
        await using var scope = factory.Scope();
        // Both documents are posted without a due date, each one unit at 100 plus 18% GST, so each
        // adds 118 to its party.
        await PostDocumentAsync(scope.ServiceProvider, s, s.FyId, new(2025, 8, 1), sale: true);
        await PostDocumentAsync(scope.ServiceProvider, s, s.FyId, new(2025, 8, 1), sale: false);
        var outstanding = scope.ServiceProvider.GetRequiredService<IOutstandingService>();

        var customers = await outstanding.GetCustomerAgeingAsync(s.CompanyId, s.FyId, new(2025, 9, 10));
        var suppliers = await outstanding.GetSupplierAgeingAsync(s.CompanyId, s.FyId, new(2025, 9, 10));

        // 40 days from 1 August; the scenario's own documents are past 45 days from their due dates.
        Assert.Equal(new Dictionary<string, decimal> { ["Current"] = 0m, ["1-15"] = 0m, ["16-45"] = 118m, ["46+"] = 390m }, Assert.Single(customers.Rows).Buckets);
        // At this as-of date sale A is 86 days past due and the purchase 93, so only their unpaid
        // parts, 390 and 1,360, sit in 46+.
        Assert.Equal(new Dictionary<string, decimal> { ["Current"] = 0m, ["1-15"] = 0m, ["16-45"] = 118m, ["46+"] = 1360m }, Assert.Single(suppliers.Rows).Buckets);
    }

    /// <summary>
    /// Last year bought 2 and sold 1, all at 100, so this year opens with 1 in stock; this year's sale A of 2 draws
    /// that unit and one of the 20 bought, 200 in all, and 19 are left.
    /// </summary>
    [Fact]
    public async Task Last_years_documents_stay_out_of_the_analytics_and_the_item_wise_row_carries_their_stock()
    {
        // A fresh company is needed because an earlier financial year with documents would change
        // the shared scenario's opening stock.
        var s = await ReportScenario.BuildAsync(factory);
        await using var scope = factory.Scope();
        // The earlier year is created after BuildAsync has posted the current year's documents, so
        // its documents are posted last even though their dates come first.
        var lastYear = await scope.ServiceProvider.GetRequiredService<ICompanySetupService>().CreateFinancialYearAsync(s.CompanyId,
            new CreateFinancialYearRequest { Code = "2024-25", StartDate = new(2024, 4, 1), EndDate = new(2025, 3, 31) });
        // Both bills come before the sale, so the one unit sold has stock to draw from.
        await PostDocumentAsync(scope.ServiceProvider, s, lastYear, new(2024, 6, 1), sale: false);
        await PostDocumentAsync(scope.ServiceProvider, s, lastYear, new(2024, 6, 2), sale: false);
        await PostDocumentAsync(scope.ServiceProvider, s, lastYear, new(2024, 7, 1), sale: true);
        var analytics = scope.ServiceProvider.GetRequiredService<IAnalyticsService>();

        // Each analytics call is scoped to the current year's id, so last year's documents must
        // not appear in either result.
        var supplier = Assert.Single(await analytics.GetSupplierAnalyticsAsync(s.CompanyId, s.FyId, null, null));
        var item = Assert.Single(await analytics.GetItemAnalyticsAsync(s.CompanyId, s.FyId, null, null, 10));
        var row = Assert.Single(await scope.ServiceProvider.GetRequiredService<IReportingService>().GetItemWiseReportAsync(s.CompanyId, s.FyId, null, null));

        // 2,000 is this year's 20 units at 100, taxable value only; the two earlier bills, another
        // 200, stay out.
        Assert.Equal([new TopProductDto(s.Item, 2000m)], supplier.TopProducts);
        // Only sale A counts, because both cancelled sale B and last year's sale are excluded.
        Assert.Equal(1, item.Transactions);
        Assert.Equal((1m, 20m, 2m, 19m, 200m, 300m), (row.OpeningQty, row.PurchaseQty, row.SalesQty, row.ClosingQty, row.Cogs, row.GrossProfit));
    }

    /// <summary>Posts a sale to the scenario's customer or a bill from its supplier of one unit of the item at 100 (118 with GST), with no due date.</summary>
    private static async Task PostDocumentAsync(IServiceProvider sp, ReportScenario s, long fyId, DateOnly date, bool sale)
    {
        // SingleAsync fails if the company has more than one godown, so a scenario must keep
        // exactly the one BuildAsync creates.
        var db = sp.GetRequiredService<FinanceDbContext>();
        var userId = await db.Users.Where(u => u.IsSystem).Select(u => u.Id).FirstAsync();
        var godown = await db.Godowns.Where(g => g.CompanyId == s.CompanyId).Select(g => g.Id).SingleAsync();
        // The sale path returns early; the rest of the method builds a purchase bill.
        if (sale)
        {
            var sales = sp.GetRequiredService<ISalesInvoiceService>();
            var invoice = await sales.CreateSalesInvoiceAsync(new CreateSalesInvoiceRequest { CompanyId = s.CompanyId, FinancialYearId = fyId, InvoiceDate = date,
                CustomerLedgerId = s.CustomerId, GodownId = godown, Lines = [new() { ItemId = s.ItemId, Qty = 1m, Rate = 100m }] }, userId);
            await sales.PostSalesInvoiceAsync(invoice.Id, userId, new PostSalesInvoiceOptions());
            return;
        }
        var purchases = sp.GetRequiredService<IPurchaseInvoiceService>();
        // The supplier bill number is taken from the date, so the two bills a day apart in the
        // last-year test carry different numbers.
        var bill = await purchases.CreatePurchaseInvoiceAsync(new CreatePurchaseInvoiceRequest { CompanyId = s.CompanyId, FinancialYearId = fyId, InvoiceDate = date,
            SupplierLedgerId = s.SupplierId, SupplierInvoiceNumber = $"SB-{date:yyMMdd}", GodownId = godown, Lines = [new() { ItemId = s.ItemId, Qty = 1m, Rate = 100m }] }, userId);
        await purchases.PostPurchaseInvoiceAsync(bill.Id, userId, new PostPurchaseInvoiceOptions());
    }

    /// <summary>
    /// Runs a raw scalar query with its interpolated values sent as parameters. EF Core's scalar
    /// SqlQuery expects the result column to be named Value, which is why every query aliases it
    /// that way.
    /// </summary>
    private static Task<List<T>> Sql<T>(AsyncServiceScope scope, FormattableString sql) =>
        scope.ServiceProvider.GetRequiredService<FinanceDbContext>().Database.SqlQuery<T>(sql).ToListAsync();
}

/// <summary>
/// A company of its own with a few posted documents, arranged once through the program's services:
/// capital of 40,000 in bank and 10,000 in cash; a purchase of 20 units at 100 (+18% GST = 2,360, 1,000 paid);
/// sale A of 2 units at 250 (590, 200 received); sale B of 1 unit at 300 (354), posted and then cancelled;
/// rent of 300 paid in cash to a cost centre, and 1,500 of rent posted and then cancelled; a desk of 12,000 capitalised and depreciated
/// for July and August; chairs of 8,000 bought by bank on a ledger of the Furniture &amp; Fixtures sub-group of Fixed Assets.
/// </summary>
public sealed record ReportScenario(long CompanyId, long FyId, string Tag, string Gstin, long CustomerId, long SupplierId, long ItemId, long CategoryId, long CashId, long BankId,
    (long Id, string Number) SaleA, (long Id, string Number) SaleB, (long Id, string Number) Purchase, string ReceiptNumber, string PaymentNumber, string AssetCode)
{
    /// <summary>
    /// Keyed by the test database name and holding the build task itself, so later tests against
    /// the same database await the same company instead of building another.
    /// </summary>
    private static readonly Dictionary<string, Task<ReportScenario>> Built = [];

    public string Customer => "Customer " + Tag;
    public string Supplier => "Supplier " + Tag;
    public string Item => "Item " + Tag;
    /// <summary>
    /// Repeats the GSTIN expression that BuildAsync gives the customer, so the two must change
    /// together.
    /// </summary>
    public string CustomerGstin => "21BBBBB" + Tag[..4] + "B1Z5";

    /// <summary>Built once per test database; tests of the collection run one at a time.</summary>
    public static Task<ReportScenario> GetAsync(AppFactory factory) =>
        Built.TryGetValue(factory.DatabaseName, out var s) ? s : Built[factory.DatabaseName] = BuildAsync(factory);

    /// <summary>A signed-in client switched to this scenario's company and year.</summary>
    public async Task<HttpClient> ClientAsync(AppFactory factory)
    {
        var client = await factory.SignInAsync();
        await AppFactory.PostFormAsync(client, "/Company/Switch", new() { ["companyId"] = CompanyId.ToString() }, "/");
        await AppFactory.PostFormAsync(client, "/FinancialYear/Switch", new() { ["financialYearId"] = FyId.ToString() }, "/");
        return client;
    }

    /// <summary>A fresh company, for a test that adds documents of its own.</summary>
    public static async Task<ReportScenario> BuildAsync(AppFactory factory)
    {
        await using var scope = factory.Scope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<FinanceDbContext>();
        var setup = sp.GetRequiredService<ICompanySetupService>();
        var masters = sp.GetRequiredService<IMasterDataService>();
        // Six upper-case hex characters from a new GUID are added to names and codes, keeping this
        // company's masters apart from those of other scenarios in the same database.
        var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var userId = await db.Users.Where(u => u.IsSystem).Select(u => u.Id).FirstAsync();
        var gstin = $"21AAAAR{Random.Shared.Next(1000, 9999)}A1Z5";
        var companyId = await setup.CreateCompanyAsync(new CreateCompanyRequest { Name = "Reports " + tag, Gstin = gstin, State = "Odisha", StateCode = "21" }, userId);
        var fyId = await setup.CreateFinancialYearAsync(companyId, new CreateFinancialYearRequest { Code = "2025-26", StartDate = new(2025, 4, 1), EndDate = new(2026, 3, 31) });
        var groups = new Dictionary<string, long>();
        // Top-level groups with their nature; only income and expense groups are marked as
        // affecting profit and loss.
        foreach (var (name, nature) in new[] { ("Capital Account", AccountNature.Equity), ("Cash-in-Hand", AccountNature.Asset), ("Bank Accounts", AccountNature.Asset),
            ("Sundry Debtors", AccountNature.Asset), ("Stock-in-Hand", AccountNature.Asset), ("Fixed Assets", AccountNature.Asset), ("Sundry Creditors", AccountNature.Liability),
            ("Duties & Taxes", AccountNature.Liability), ("Direct Income", AccountNature.Income), ("Direct Expenses", AccountNature.Expense), ("Indirect Expenses", AccountNature.Expense) })
            groups[name] = await setup.CreateAccountGroupAsync(companyId, new CreateAccountGroupRequest { Name = name, Nature = nature,
                AffectsPl = nature is AccountNature.Income or AccountNature.Expense }, userId);
        // This sub-group is given no nature of its own and sits under Fixed Assets; the chairs
        // ledger is later created in it.
        groups["Furniture & Fixtures"] = await setup.CreateAccountGroupAsync(companyId, new CreateAccountGroupRequest { Name = "Furniture & Fixtures", ParentGroupId = groups["Fixed Assets"] }, userId);
        // The group name must be one of the keys added above, or the dictionary lookup throws.
        async Task<long> Ledger(string code, string name, string group, LedgerType type) => await setup.CreateLedgerAsync(companyId,
            new CreateLedgerRequest { AccountGroupId = groups[group], Code = code, Name = name, LedgerType = type }, userId);
        var cash = await Ledger("CASH", "Cash", "Cash-in-Hand", LedgerType.Cash);
        var bank = await Ledger("BANK", "Bank " + tag, "Bank Accounts", LedgerType.Bank);
        var capital = await Ledger("CAP", "Capital " + tag, "Capital Account", LedgerType.General);
        var rent = await Ledger("RENT", "Rent " + tag, "Indirect Expenses", LedgerType.Expense);
        // The company entity is tracked by this context, so the posting ledgers, ageing buckets
        // and payment mode set here are all written by the SaveChangesAsync below, before any
        // document is posted.
        var company = await db.Companies.SingleAsync(c => c.Id == companyId);
        (company.SalesLedgerId, company.PurchaseLedgerId, company.CogsLedgerId, company.InventoryLedgerId, company.RoundOffLedgerId) =
            (await Ledger("SALES", "Sales " + tag, "Direct Income", LedgerType.Income), await Ledger("PUR", "Purchase " + tag, "Direct Expenses", LedgerType.General),
            await Ledger("COGS", "COGS " + tag, "Direct Expenses", LedgerType.General), await Ledger("STOCK", "Stock " + tag, "Stock-in-Hand", LedgerType.General),
            await Ledger("ROUND", "Round Off", "Indirect Expenses", LedgerType.General));
        (company.OutputCgstLedgerId, company.OutputSgstLedgerId, company.OutputIgstLedgerId, company.InputCgstLedgerId, company.InputSgstLedgerId, company.InputIgstLedgerId) =
            (await Ledger("CGST-OUT", "CGST Output", "Duties & Taxes", LedgerType.TaxOutput), await Ledger("SGST-OUT", "SGST Output", "Duties & Taxes", LedgerType.TaxOutput),
            await Ledger("IGST-OUT", "IGST Output", "Duties & Taxes", LedgerType.TaxOutput), await Ledger("CGST-IN", "CGST Input", "Duties & Taxes", LedgerType.General),
            await Ledger("SGST-IN", "SGST Input", "Duties & Taxes", LedgerType.General), await Ledger("IGST-IN", "IGST Input", "Duties & Taxes", LedgerType.General));
        // Edges 15 and 45 give the Current, 1-15, 16-45 and 46+ labels the ageing tests expect.
        company.AgeingBucketsJson = "[15,45]";
        var neft = new PaymentMode { CompanyId = companyId, Name = "NEFT" };
        db.PaymentModes.Add(neft);
        await db.SaveChangesAsync();
        var rate = await masters.CreateGstRateAsync(companyId, new CreateGstRateRequest { Name = "GST 18", Rate = 18m, TaxCategory = TaxCategory.Taxable });
        var unit = await masters.CreateUnitAsync(companyId, new CreateUnitRequest { Name = "Piece", ShortName = "PCS" });
        var category = await masters.CreateItemCategoryAsync(companyId, new CreateItemCategoryRequest { Name = "Category " + tag });
        var item = await masters.CreateItemAsync(companyId, new CreateItemRequest { Code = "I" + tag, Name = "Item " + tag, UnitId = unit, CategoryId = category,
            HsnSac = "94036000", GstRateId = rate }, userId);
        var godown = await masters.CreateGodownAsync(companyId, new CreateGodownRequest { Name = "Godown " + tag, Code = "G" + tag });
        var customer = await masters.CreateCustomerAsync(companyId, new CreatePartyRequest { Code = "C" + tag, Name = "Customer " + tag, StateCode = "21",
            Gstin = "21BBBBB" + tag[..4] + "B1Z5" }, userId);
        var supplier = await masters.CreateSupplierAsync(companyId, new CreatePartyRequest { Code = "S" + tag, Name = "Supplier " + tag, StateCode = "21" }, userId);
        // The supplier's ledger is loaded, given bank details and saved before any payment is made
        // to it.
        var supplierLedger = await db.Ledgers.SingleAsync(l => l.Id == supplier.LedgerId);
        (supplierLedger.BankAccountNo, supplierLedger.BankIfsc) = ("50100" + tag[..4], "HDFC0001234");
        await db.SaveChangesAsync();
        // A second supplier, used only as the fixed asset's supplier.
        var vendor = await masters.CreateSupplierAsync(companyId, new CreatePartyRequest { Code = "V" + tag, Name = "Vendor " + tag, StateCode = "21" }, userId);
        var costCentre = await masters.CreateCostCentreAsync(companyId, new CreateCostCentreRequest { Name = "Centre " + tag });
        var vouchers = sp.GetRequiredService<IVoucherService>();
        // Creates a two-line journal of one amount, posts it and returns its id so a caller can
        // cancel it. A cost centre, when given, goes on the debit line only.
        async Task<long> Journal(DateOnly date, long debit, long credit, decimal amount, long? costCentre = null)
        {
            var v = await vouchers.CreateVoucherAsync(new CreateVoucherRequest { CompanyId = companyId, FinancialYearId = fyId, VoucherTypeCode = "JOURNAL", VoucherDate = date,
                Entries = [new() { LedgerId = debit, EntryType = BalanceType.Debit, Amount = amount, CostCentreId = costCentre },
                    new() { LedgerId = credit, EntryType = BalanceType.Credit, Amount = amount }] }, userId);
            await vouchers.PostVoucherAsync(v.Id, userId);
            return v.Id;
        }
        // 40,000 of capital into the bank and 10,000 into cash, both on the year's first day.
        await Journal(new(2025, 4, 1), bank, capital, 40000m);
        await Journal(new(2025, 4, 1), cash, capital, 10000m);
        var purchases = sp.GetRequiredService<IPurchaseInvoiceService>();
        // Twenty units at 100 give 2,000 taxable and 2,360 with GST; the due date, 30 days after
        // the bill date, is what the ageing tests count from.
        var purchase = await purchases.CreatePurchaseInvoiceAsync(new CreatePurchaseInvoiceRequest { CompanyId = companyId, FinancialYearId = fyId, InvoiceDate = new(2025, 5, 10),
            DueDate = new(2025, 6, 9), SupplierLedgerId = supplier.LedgerId, SupplierInvoiceNumber = "SB-" + tag, GodownId = godown,
            Lines = [new() { ItemId = item, Qty = 20m, Rate = 100m }] }, userId);
        await purchases.PostPurchaseInvoiceAsync(purchase.Id, userId, new PostPurchaseInvoiceOptions());
        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        async Task<long> Sell(DateOnly date, DateOnly due, decimal qty, decimal price)
        {
            var created = await sales.CreateSalesInvoiceAsync(new CreateSalesInvoiceRequest { CompanyId = companyId, FinancialYearId = fyId, InvoiceDate = date, DueDate = due,
                CustomerLedgerId = customer.LedgerId, GodownId = godown, Lines = [new() { ItemId = item, Qty = qty, Rate = price }] }, userId);
            await sales.PostSalesInvoiceAsync(created.Id, userId, new PostSalesInvoiceOptions());
            return created.Id;
        }
        // Sale A is 2 at 250, or 590 with GST, due 15 days after issue. Sale B is 1 at 300, or
        // 354, and is cancelled straight after posting.
        var saleA = await Sell(new(2025, 6, 1), new(2025, 6, 16), 2m, 250m);
        var saleB = await Sell(new(2025, 6, 5), new(2025, 6, 20), 1m, 300m);
        await sales.CancelSalesInvoiceAsync(saleB, userId, "Raised in error");
        var receipts = sp.GetRequiredService<IReceiptService>();
        // The 200 NEFT receipt into the bank is all allocated to sale A, leaving 390 outstanding.
        var receipt = await receipts.CreateReceiptAsync(new CreateReceiptRequest { CompanyId = companyId, FinancialYearId = fyId, ReceiptDate = new(2025, 6, 20),
            CustomerLedgerId = customer.LedgerId, PaymentModeId = neft.Id, PaymentLedgerId = bank, Amount = 200m, Allocations = [new() { SalesInvoiceId = saleA, Amount = 200m }] }, userId);
        // Voucher numbers are assigned on posting, so they are read from the post result.
        var receiptNumber = (await receipts.PostReceiptAsync(receipt.Id, userId)).VoucherNumber;
        var payments = sp.GetRequiredService<IPaymentService>();
        // The 1,000 payment is all allocated to the purchase, leaving 1,360 outstanding.
        var payment = await payments.CreatePaymentAsync(new CreatePaymentRequest { CompanyId = companyId, FinancialYearId = fyId, PaymentDate = new(2025, 6, 25),
            SupplierLedgerId = supplier.LedgerId, PaymentModeId = neft.Id, PaymentLedgerId = bank, Amount = 1000m,
            Allocations = [new() { PurchaseInvoiceId = purchase.Id, Amount = 1000m }] }, userId);
        var paymentNumber = (await payments.PostPaymentAsync(payment.Id, userId, new PostPaymentOptions())).VoucherNumber;
        await Journal(new(2025, 6, 30), rent, cash, 300m, costCentre);
        // 1,500 of rent is posted and then cancelled, giving reports a cancelled voucher to leave
        // out.
        await vouchers.CancelVoucherAsync(await Journal(new(2025, 6, 15), rent, capital, 1500m), userId, "Entered in error");
        // 8,000 of chairs is paid from the bank onto a ledger created in place under the Furniture
        // & Fixtures sub-group.
        await Journal(new(2025, 7, 15), await Ledger("CHAIRS", "Chairs " + tag, "Furniture & Fixtures", LedgerType.General), bank, 8000m);
        var assets = sp.GetRequiredService<IFixedAssetService>();
        var assetCategory = await assets.CreateAssetCategoryAsync(companyId, new CreateAssetCategoryRequest { Name = "Furniture",
            AssetLedgerId = await Ledger("FURN", "Furniture " + tag, "Fixed Assets", LedgerType.General),
            AccumulatedDepreciationLedgerId = await Ledger("ACCDEP", "Acc Dep " + tag, "Fixed Assets", LedgerType.General),
            DepreciationExpenseLedgerId = await Ledger("DEP", "Depreciation " + tag, "Indirect Expenses", LedgerType.General) });
        // The desk is 12,000 over 10 years on the straight-line method, bought from the vendor.
        var assetId = await assets.CreateAssetAsync(new CreateFixedAssetRequest { CompanyId = companyId, AssetCode = "FA-" + tag, AssetName = "Desk " + tag,
            CategoryId = assetCategory, PurchaseDate = new(2025, 7, 1), SupplierLedgerId = vendor.LedgerId, PurchaseValue = 12000m, UsefulLifeYears = 10m,
            DepreciationMethod = DepreciationMethod.StraightLine }, userId);
        // The asset is capitalised first, then depreciated over two consecutive one-month periods.
        await assets.CapitalizeAssetAsync(assetId, new CapitalizeAssetRequest(new(2025, 7, 1), fyId, null), userId);
        await assets.RunDepreciationAsync(assetId, new RunDepreciationRequest(new(2025, 7, 1), new(2025, 7, 31), fyId), userId);
        await assets.RunDepreciationAsync(assetId, new RunDepreciationRequest(new(2025, 8, 1), new(2025, 8, 31), fyId), userId);
        // Invoice numbers are assigned by the services, so they are read back from the stored
        // rows.
        var numbers = await db.SalesInvoices.Where(i => i.Id == saleA || i.Id == saleB).ToDictionaryAsync(i => i.Id, i => i.InvoiceNumber);
        var purchaseNumber = await db.PurchaseInvoices.Where(i => i.Id == purchase.Id).Select(i => i.InvoiceNumber).SingleAsync();
        return new ReportScenario(companyId, fyId, tag, gstin, customer.LedgerId, supplier.LedgerId, item, category, cash, bank,
            (saleA, numbers[saleA]), (saleB, numbers[saleB]), (purchase.Id, purchaseNumber), receiptNumber, paymentNumber, "FA-" + tag);
    }
}
