/*
 * Drives the program through its HTTP forms to show which postings it refuses, and checks that
 * each refusal leaves vouchers, stock and invoices as they were. Each test opens the shared books
 * with Books.OpenAsync, arranges stock and parties, and submits documents with the Books form
 * helpers. It then reads the database in fresh scopes to confirm that nothing moved. The tests
 * share one database through the collection fixture, so narrations carry a per-instance tag. A
 * period lock is lifted in a finally block so that later tests can still post into that month.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;
using static RenreRa.Tests.Documents.Books;

namespace RenreRa.Tests.Documents;

/// <summary>What the documents refuse, and that a refusal leaves the books as they were.</summary>
[Collection(nameof(AppCollection))]
public sealed class DocumentRefusalTests(AppFactory factory)
{
    /// <summary>
    /// Six hex characters from a new Guid. xUnit builds a fresh instance for each test, so each
    /// test's narrations differ and counting by narration sees only that test's vouchers.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Posts an immediate journal of a 500 debit to Purchase against a Cash credit of the given
    /// amount. It returns the response body whatever the status, so a refusal message can be
    /// searched for. With a credit of 400 the two sides differ by 100.
    /// </summary>
    private async Task<string> JournalAsync(HttpClient client, Books books, string date, decimal credit) => await (await AppFactory.PostFormAsync(client, "/Voucher/Create",
        Form([.. Entry(0, books.Purchase, "Debit", 500), .. Entry(1, books.Cash, "Credit", credit), "VoucherTypeCode", "JOURNAL", "VoucherDate", date, "Narration", _tag, "PostImmediately", "true"])))
        .Content.ReadAsStringAsync();

    [Fact]
    public async Task An_unbalanced_voucher_and_any_voucher_or_invoice_dated_in_a_locked_period_are_refused_and_nothing_is_saved()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, customer) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true));
        // Refused for imbalance alone: the date lies in an open period, so the lock cannot be the
        // cause.
        Assert.Contains("does not equal total credit", await JournalAsync(client, books, "2025-06-10", 400));
        // Five units at 60 give the Main godown enough for the two-unit invoice, so under the
        // block policy only the lock can refuse its posting later.
        await StockInAsync(client, item, books.Main, 5, 60);
        // The invoice and the unposted journal are saved before the month is locked, so the
        // refusals below come at posting, not at saving.
        var invoice = await CreateAsync(client, "/SalesInvoice/Create", Form([.. Line(0, item, 2, 100), "CustomerLedgerId", customer, "InvoiceDate", "2026-02-10"]));
        var draft = await CreateAsync(client, "/Voucher/Create", Form([.. Entry(0, books.Purchase, "Debit", 500), .. Entry(1, books.Cash, "Credit", 500),
            "VoucherTypeCode", "JOURNAL", "VoucherDate", "2026-02-10", "Narration", "Draft " + _tag, "PostImmediately", "false"]));
        await AppFactory.PostFormAsync(client, "/PeriodLock/Lock", Form("periodStart", "2026-02-01", "periodEnd", "2026-02-28"), "/PeriodLock/Index");
        // Read after locking so the finally block can find and lift the lock just created.
        var locks = await Use(factory, sp => sp.GetRequiredService<IYearEndService>().ListPeriodLocksAsync(books.CompanyId));
        // The lock lives in the shared database. Without the finally block, a failed assertion
        // would leave the month locked and refuse later tests' documents dated in it.
        try
        {
            Assert.Contains("is locked for posting", await JournalAsync(client, books, "2026-02-10", 500));
            Assert.Contains("is locked for posting", await ActAsync(client, "Voucher", draft, "Post"));
            var page = await ActAsync(client, "SalesInvoice", invoice, "Post", Form("AmountReceived", 0));
            Assert.Contains("is locked for posting", page);
            // The refused invoice stays a draft rather than half-posting.
            Assert.Contains("draft", page);
            // On-hand quantity, cost-layer quantity and value still match the stock-in of 5 at 60,
            // so the refused sale issued nothing.
            Assert.Equal((5m, 5m, 300m), await books.StockAsync(factory, item, books.Main));
            // Counts only vouchers whose narration is exactly the tag, which means the two refused
            // journals. The draft's narration is longer and is not counted.
            Assert.Equal(0, await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().Vouchers.CountAsync(v => v.Narration == _tag)));
        }
        finally
        {
            // Lifts every active lock that starts on the locked month's first day.
            foreach (var open in locks.Where(l => l.IsActive && l.PeriodStart == new DateOnly(2026, 2, 1)))
                await AppFactory.PostFormAsync(client, "/PeriodLock/Unlock", Form("id", open.Id), "/PeriodLock/Index");
        }
        // Once unlocked, the same invoice posts, which shows the refusal left it a postable draft.
        Assert.Contains("posted", await ActAsync(client, "SalesInvoice", invoice, "Post", Form("AmountReceived", 0)));
    }

    [Fact]
    public async Task Selling_or_moving_more_than_the_godown_holds_is_refused_under_the_block_policy()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, customer) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true));
        await StockInAsync(client, item, books.Main, 3, 60);
        // Five units are asked for against three on hand. OpenAsync sets
        // NegativeStockPolicy.Block, which is what turns this into a refusal.
        var invoice = await CreateAsync(client, "/SalesInvoice/Create", Form([.. Line(0, item, 5, 100), "CustomerLedgerId", customer, "InvoiceDate", "2025-12-01"]));
        var page = await ActAsync(client, "SalesInvoice", invoice, "Post", Form("AmountReceived", 0));
        Assert.Contains("Not enough stock", page);
        Assert.Contains("draft", page);
        // Four units to move against three on hand, so the transfer is refused by the same check.
        var transfer = await CreateAsync(client, "/StockTransfer/Create", Form([.. Line(0, item, 4), "FromGodownId", books.Main, "ToGodownId", books.Branch, "TransferDate", "2025-12-01"]));
        Assert.Contains("Not enough stock", await ActAsync(client, "StockTransfer", transfer, "Post"));
        // Main still holds 3 at 60 = 180, Branch has neither ledger rows nor layers, and the
        // invoice has no voucher linked.
        Assert.Equal((3m, 3m, 180m), await books.StockAsync(factory, item, books.Main));
        Assert.Equal((0m, 0m, 0m), await books.StockAsync(factory, item, books.Branch));
        Assert.Null(await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().SalesInvoices.Where(i => i.Id == invoice).Select(i => i.VoucherId).SingleAsync()));
    }

    [Fact]
    public async Task Returning_more_than_was_invoiced_less_what_is_already_returned_is_refused()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, customer, supplier) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true), await books.PartyAsync(factory, customer: false));
        // A purchase of 6 at 50 and a sale of 4 both go through the default Main godown, leaving 2
        // units there costed at 50.
        var (bill, invoice) = (await PostedAsync(client, "PurchaseInvoice", supplier, item, 6, 50), await PostedAsync(client, "SalesInvoice", customer, item, 4, 100));
        Dictionary<string, string> Return(long original, decimal qty) => Form([.. Line(0, item, qty), "OriginalInvoiceId", original, "ReturnDate", "2025-09-15", "Reason", "Faulty"]);
        async Task<string> Refused(string kind, long original, decimal qty) => await (await AppFactory.PostFormAsync(client, $"/{kind}/Create", Return(original, qty))).Content.ReadAsStringAsync();
        // The sale had 4 units, so 5 cannot come back; likewise 7 cannot go back against a bill of
        // 6.
        Assert.Contains("only 4.000 remains returnable", await Refused("SalesReturn", invoice, 5));
        Assert.Contains("only 6.000 remains returnable", await Refused("PurchaseReturn", bill, 7));
        // Two drafts may each fit, but only the first to post does.
        var (first, second) = (await CreateAsync(client, "/SalesReturn/Create", Return(invoice, 3)), await CreateAsync(client, "/SalesReturn/Create", Return(invoice, 3)));
        Assert.Contains("posted", await ActAsync(client, "SalesReturn", first, "Post"));
        var page = await ActAsync(client, "SalesReturn", second, "Post");
        // Each draft of 3 fit within the 4 invoiced, but after the first posts only 4 - 3 = 1
        // remains, so the second stays a draft.
        Assert.Contains("only 1.000 remains returnable", page);
        Assert.Contains("draft", page);
        // The check also runs at creation, and the message quotes the quantity already returned.
        Assert.Contains("already returned 3.000", await Refused("SalesReturn", invoice, 2));
        // The 2 left after the sale plus the 3 returned make 5, valued at the purchase cost of 50
        // each.
        Assert.Equal((5m, 5m, 250m), await books.StockAsync(factory, item, books.Main));
    }

    [Fact]
    public async Task A_refused_purchase_bill_keeps_its_lines_and_a_refused_asset_keeps_its_category_ledgers()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, supplier) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: false));
        // Builds the same bill on every call, with one used row and blank rows 1 to 5, so the
        // second submission repeats the supplier invoice number.
        Dictionary<string, string> Bill() => Form([.. Line(0, item, 2, 50), "Lines[0].DiscountAmount", "", .. Unused("Lines", 1, 6, "ItemId", "", "Qty", "", "Rate", "", "DiscountAmount", ""),
            "SupplierLedgerId", supplier, "SupplierInvoiceNumber", "D-" + _tag, "InvoiceDate", "2025-08-01", "GodownId", "", "PaymentTermId", "", "Narration", ""]);
        await CreateAsync(client, "/PurchaseInvoice/Create", Bill());
        var page = await (await AppFactory.PostFormAsync(client, "/PurchaseInvoice/Create", Bill())).Content.ReadAsStringAsync();
        Assert.Contains("already been recorded for this supplier", page);
        // The redisplayed form still has the item selected in row 0, so the entered lines survive
        // the refusal.
        Assert.Matches($"<option value=\"{item}\" data-rate=\"[^\"]*\" selected=\"selected\">", page);
        // An asset without a code is refused, and the redisplayed form must still offer ledgers as
        // options, checked here by the purchase ledger.
        page = await (await AppFactory.PostFormAsync(client, "/FixedAsset/New", Form("AssetCode", "", "AssetName", "Drill", "CategoryId", "", "SupplierLedgerId", "", "InvoiceReference", "",
            "PurchaseDate", "2025-04-10", "Location", "", "PurchaseValue", 1000, "GstAmount", 0, "ResidualValue", 0, "UsefulLifeYears", 5, "DepreciationMethod", "0", "DepreciationRate", ""))).Content.ReadAsStringAsync();
        Assert.Contains("Enter an asset code.", page);
        Assert.Contains($"<option value=\"{books.Purchase}\">", page);
    }
}
