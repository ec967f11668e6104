/*
 * End-to-end tests that enter, post and cancel vouchers, invoices, returns, stock movements, fixed
 * assets and budgets through the web app's forms over HTTP. They then read the database and
 * services directly to check the ledger entries, stock and outstanding amounts left behind. Each
 * test begins with OpenAsync, which finds or creates the masters on the shared demo company,
 * rewrites its settings to point at them, and returns a client switched to that company and its
 * 2025-26 year. Forms go through CreateAsync, which expects a redirect ending in the new id, and
 * ActAsync, which posts an action and returns the page it redirects to. Voucher entries are read
 * as signed (ledger, amount) pairs, debits positive, so expected postings can be written as short
 * lists.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Infrastructure.Services;
using RenreRa.Tests.Support;
using Xunit;
using static RenreRa.Tests.Documents.Books;

namespace RenreRa.Tests.Documents;

/// <summary>Each document entered, posted and cancelled through its forms, checked by what it leaves in the books.</summary>
[Collection(nameof(AppCollection))]
public sealed class DocumentTests(AppFactory factory)
{
    /// <summary>
    /// Six hex characters from a new GUID, appended to names so that rows made by this test can be
    /// told apart from those of other tests sharing the demo company. xUnit builds a new instance
    /// for each test, so each test gets its own tag.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task A_journal_saved_as_draft_posts_with_a_number_and_cancelling_posts_its_mirror()
    {
        var (books, client) = await OpenAsync(factory);
        // Opening the form with type=payment must preselect the PAYMENT voucher type.
        Assert.Contains("<option value=\"PAYMENT\" selected=\"selected\">", await client.GetStringAsync("/Voucher/Create?type=payment"));
        // The Referer header makes the working-date switch redirect back to this exact page, query
        // included, which the next assertion checks against the Location header.
        client.DefaultRequestHeaders.Referrer = new Uri(client.BaseAddress!, "/Voucher/Create?type=payment");
        Assert.Equal("/Voucher/Create?type=payment", (await AppFactory.PostFormAsync(client, "/Context/WorkingDate", Form("workingDate", "2025-06-10"), "/Voucher/Create")).Headers.Location!.OriginalString);
        // A cost centre created through the service must then appear as an option on the voucher
        // form.
        var centre = await Use(factory, sp => sp.GetRequiredService<IMasterDataService>().CreateCostCentreAsync(books.CompanyId, new() { Name = "Stores " + _tag }));
        Assert.Contains($"<option value=\"{centre}\">Stores {_tag}</option>", await client.GetStringAsync("/Voucher/Create"));
        // Two balanced rows: Purchase is debited 1,500 and tagged with the cost centre, and Cash
        // is credited 1,500. Rows 2 to 7 are sent blank, as a browser sends them. PostImmediately
        // false keeps the voucher a draft, which the next assertion checks.
        var id = await CreateAsync(client, "/Voucher/Create", Form([.. Entry(0, books.Purchase, "Debit", 1500), "Entries[0].Narration", "", "Entries[0].CostCentreId", centre,
            .. Entry(1, books.Cash, "Credit", 1500), "Entries[1].Narration", "", "Entries[1].CostCentreId", "",
            .. Unused("Entries", 2, 8, "LedgerId", "", "EntryType", "Debit", "Amount", "", "Narration", "", "CostCentreId", ""),
            "VoucherTypeCode", "JOURNAL", "VoucherDate", "2025-06-10", "ReferenceNumber", "", "PostImmediately", "false", "Narration", "Office supplies"]));
        Assert.Equal(VoucherStatus.Draft, (await VoucherAsync(factory, id)).Status);
        // Posting assigns the number, which is read from the details page as JRN/2025-26/ followed
        // by digits. An empty match means no number was shown, and the next assertion fails on
        // that.
        var number = Regex.Match(await ActAsync(client, "Voucher", id, "Post"), @"JRN/2025-26/\d+").Value;
        Assert.NotEmpty(number);
        // Only the Purchase row carries the cost centre, so after posting the report row for it
        // must show 0.00 followed by 1,500.00.
        Assert.Matches($@"<td>Stores {_tag}</td>\s*<td class=""text-end"">0.00</td>\s*<td class=""text-end"">1,500.00</td>", await client.GetStringAsync("/Reporting/CostCentreReport"));
        Assert.Contains(number, await client.GetStringAsync("/Voucher/Index?status=posted"));
        var (status, entries) = await VoucherAsync(factory, id);
        Assert.Equal(VoucherStatus.Posted, status);
        // Entries come back in line order with debits positive: +1,500 on Purchase and −1,500 on
        // Cash.
        Assert.Equal([(books.Purchase, 1500m), (books.Cash, -1500m)], entries);
        // Cancelling needs a reason, and it must leave the original voucher cancelled with exactly
        // one posted mirror of opposite signs.
        Assert.Contains("Cancelled", await ActAsync(client, "Voucher", id, "Cancel", Form("Reason", "Entered twice")));
        await AssertReversedAsync(factory, id);
    }

    [Fact]
    public async Task A_recurring_journal_generates_its_next_occurrence_as_a_posted_voucher()
    {
        var (books, client) = await OpenAsync(factory);
        // The template debits Purchase 2,000 and credits Bank 2,000, and rows 2 to 5 are sent
        // blank. The start date is 31 May and AutoPost is true, so the generated voucher is
        // expected to be posted.
        var id = await CreateAsync(client, "/RecurringJournal/Create", Form([.. Entry(0, books.Purchase, "Debit", 2000), .. Entry(1, books.Bank, "Credit", 2000),
            .. Unused("Entries", 2, 6, "LedgerId", "", "EntryType", "Debit", "Amount", ""),
            "Name", "Rent " + _tag, "Frequency", "0", "StartDate", "2025-05-31", "EndDate", "", "AutoPost", "true", "Narration", "Monthly rent"]));
        // Generate runs the template once, and the details page it returns must show both
        // 31-May-2025 and 30-Jun-2025.
        var page = await ActAsync(client, "RecurringJournal", id, "Generate");
        Assert.Contains("31-May-2025", page);
        Assert.Contains("30-Jun-2025", page);
        Assert.Contains("Rent " + _tag, await client.GetStringAsync("/RecurringJournal/Index"));
        // Exactly one run must exist; Assert.Single fails on zero or several. Its VoucherId leads
        // to the voucher the run produced.
        var run = Assert.Single((await Use(factory, sp => sp.GetRequiredService<IJournalService>().GetRecurringJournalWithRunsAsync(id)))!.Runs);
        var voucher = await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().Vouchers.SingleAsync(v => v.Id == run.VoucherId));
        // The generated voucher is dated on the template's start date, is already posted, and
        // repeats the template's entries.
        Assert.Equal((new DateOnly(2025, 5, 31), VoucherStatus.Posted), (voucher.VoucherDate, voucher.Status));
        Assert.Equal([(books.Purchase, 2000m), (books.Bank, -2000m)], (await VoucherAsync(factory, voucher.Id)).Entries);
    }

    [Fact]
    public async Task A_sales_invoice_posted_with_a_receipt_issues_its_stock_at_cost_prints_and_cancelling_restores_it()
    {
        // The invoice terms and footer are written into the company settings, so both print
        // templates can be checked for them later.
        var (books, client) = await OpenAsync(factory, terms: "Goods once sold are not taken back.", footer: "Thank you for your business.");
        var (item, customer) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true));
        // Ten units at 60 go into Branch first, so the sale has stock to draw under the Block
        // negative-stock policy set in OpenAsync. The invoice then issues 4 of them, costing 240.
        await StockInAsync(client, item, books.Branch, 10, 60);
        var term = await Use(factory, sp => sp.GetRequiredService<IMasterDataService>().CreatePaymentTermAsync(books.CompanyId, new() { Name = "Net 30 " + _tag, Days = 30 }));
        // A TCS category at 1%, effective from 1 April 2025, which is before the invoice date.
        var tcs = await Use(factory, sp => sp.GetRequiredService<IStatutoryService>().CreateTcsCategoryAsync(books.CompanyId,
            new() { CategoryCode = "T" + _tag, Description = "Sale of goods", Rate = 1m, EffectiveFrom = new(2025, 4, 1) }));
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // The returned value is the logo's URL, which is looked for in both prints' img tags and
        // fetched directly further down.
        var logo = await Use(factory, sp => sp.GetRequiredService<ICompanySetupService>().UploadCompanyLogoAsync(books.CompanyId, new MemoryStream(png), "logo.png", "image/png", png.Length));
        // One line of 4 at 100 gives a taxable value of 400. The 30-day payment term and the TCS
        // category are picked on the form.
        var id = await CreateAsync(client, "/SalesInvoice/Create", Form([.. Line(0, item, 4, 100), "Lines[0].DiscountAmount", "", .. Unused("Lines", 1, 6, "ItemId", "", "Qty", "", "Rate", "", "DiscountAmount", ""),
            "CustomerLedgerId", customer, "InvoiceDate", "2025-07-15", "GodownId", books.Branch, "PaymentTermId", term, "TcsCategoryId", tcs, "Narration", ""]));
        // Before posting, the index lists the invoice as "(draft)", linking to its details.
        await DraftListedAsync(client, "SalesInvoice", id);
        // Posting with 100 received into Cash also creates a separate receipt voucher.
        var details = await ActAsync(client, "SalesInvoice", id, "Post", Form("AmountReceived", 100, "PaymentLedgerId", books.Cash));
        Assert.Contains("posted", details);
        // The page total of 476 is the 472 grand total plus the 4 of TCS.
        Assert.Contains("Grand total</th><th class=\"text-end\">476.00</th>", details);
        var invoice = await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().SalesInvoices.SingleAsync(i => i.Id == id));
        // 18% GST on 400 splits into 36 CGST and 36 SGST, for a grand total of 472. TCS is 4,
        // which equals 1% of 400. The due date is 15 July plus 30 days, which is 14 August.
        Assert.Equal((400m, 36m, 36m, 472m, 4m, new DateOnly(2025, 8, 14)), (invoice.TaxableTotal, invoice.CgstTotal, invoice.SgstTotal, invoice.GrandTotal, invoice.TcsAmount, invoice.DueDate!.Value));
        var sale = (await VoucherAsync(factory, invoice.VoucherId!.Value)).Entries;
        // Dropping amounts of 36 or less removes the tax and TCS lines. What remains is the
        // customer debited 476, Sales credited 400, and the cost of 4 units at 60, which is 240,
        // moved from Inventory to COGS.
        Assert.Equal([(customer, 476m), (books.Sales, -400m), (books.Cogs, 240m), (books.Inventory, -240m)], sale.Where(e => Math.Abs(e.Amount) > 36));
        Assert.Equal([(books.Cash, 100m), (customer, -100m)], (await VoucherAsync(factory, invoice.ReceiptVoucherId!.Value)).Entries);
        // The outstanding 372 is the 472 grand total less the 100 received.
        Assert.Equal(372m, (await Use(factory, sp => sp.GetRequiredService<IOutstandingService>().GetInvoiceOutstandingAsync(id)))!.Outstanding);
        // On-hand quantity, layer quantity and layer value must agree: 6 units left, valued 6 × 60
        // = 360.
        Assert.Equal((6m, 6m, 360m), await books.StockAsync(factory, item, books.Branch));
        Assert.Contains(invoice.InvoiceNumber!, await client.GetStringAsync("/SalesInvoice/Index"));
        var (gst, compact) = (await client.GetStringAsync($"/SalesInvoice/Print/{id}?template=gst"), await client.GetStringAsync($"/SalesInvoice/Print/{id}?template=compact"));
        // Both templates must carry the invoice number, the logo, the terms, the footer and the
        // 476 total row.
        foreach (var text in new[] { invoice.InvoiceNumber!, $"<img src=\"{logo}\"", "Goods once sold are not taken back.", "Thank you for your business.", "Grand total</th><th class=\"r\">476.00</th>" })
            Assert.All(new[] { gst, compact }, print => Assert.Contains(text, print));
        // State code 21 comes from the customer created by PartyAsync.
        Assert.Contains("Place of supply: 21", gst);
        Assert.DoesNotContain("TAX INVOICE", compact);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(logo)).StatusCode);
        // The uploaded logo file is deleted from the web root after it has been served once, so no
        // file is left behind.
        File.Delete(Path.Combine(factory.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, logo.TrimStart('/')));
        Assert.Contains("cancelled", await ActAsync(client, "SalesInvoice", id, "Cancel", Form("Reason", "Customer refused")));
        // Cancelling must remove the invoice's TCS collection rows.
        Assert.False(await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().TcsCollections.AnyAsync(c => c.SalesInvoiceId == id)));
        await AssertReversedAsync(factory, invoice.VoucherId!.Value);
        await AssertReversedAsync(factory, invoice.ReceiptVoucherId!.Value);
        // Cancelling must reverse both vouchers and put all ten units back at their original value
        // of 600.
        Assert.Equal((10m, 10m, 600m), await books.StockAsync(factory, item, books.Branch));
    }

    [Fact]
    public async Task A_purchase_bill_posted_with_a_payment_receives_stock_at_its_rate_and_cancelling_takes_it_out()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, supplier) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: false));
        // One line of 5 at 80 gives 400 taxable and 472 with 18% tax. The tag keeps the supplier's
        // bill number unique, and no payment term is chosen.
        var id = await CreateAsync(client, "/PurchaseInvoice/Create", Form([.. Line(0, item, 5, 80), "Lines[0].DiscountAmount", "", .. Unused("Lines", 1, 6, "ItemId", "", "Qty", "", "Rate", "", "DiscountAmount", ""),
            "SupplierLedgerId", supplier, "SupplierInvoiceNumber", "B-" + _tag, "InvoiceDate", "2025-08-01", "GodownId", books.Branch, "PaymentTermId", "", "Narration", ""]));
        await DraftListedAsync(client, "PurchaseInvoice", id);
        // Paying 200 from Bank at posting creates a payment voucher alongside the purchase
        // voucher.
        Assert.Contains("posted", await ActAsync(client, "PurchaseInvoice", id, "Post", Form("AmountPaid", 200, "PaymentLedgerId", books.Bank)));
        var bill = await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().PurchaseInvoices.SingleAsync(i => i.Id == id));
        var purchase = (await VoucherAsync(factory, bill.VoucherId!.Value)).Entries;
        // Only the first two lines are compared: the supplier is credited 472 and Purchase is
        // debited 400. The tax lines after them are not compared.
        Assert.Equal([(supplier, -472m), (books.Purchase, 400m)], purchase.Take(2));
        Assert.Equal([(supplier, 200m), (books.Bank, -200m)], (await VoucherAsync(factory, bill.PaymentVoucherId!.Value)).Entries);
        // 472 less the 200 paid leaves 272 outstanding.
        Assert.Equal(272m, (await Use(factory, sp => sp.GetRequiredService<IOutstandingService>().GetPurchaseInvoiceOutstandingAsync(id)))!.Outstanding);
        // Five units are received at the bill's rate, so the value is 5 × 80 = 400.
        Assert.Equal((5m, 5m, 400m), await books.StockAsync(factory, item, books.Branch));
        Assert.Contains(bill.InvoiceNumber!, await client.GetStringAsync("/PurchaseInvoice/Index"));
        Assert.Contains("cancelled", await ActAsync(client, "PurchaseInvoice", id, "Cancel", Form("Reason", "Wrong supplier")));
        await AssertReversedAsync(factory, bill.VoucherId!.Value);
        await AssertReversedAsync(factory, bill.PaymentVoucherId!.Value);
        // Cancelling takes out all five units, leaving Branch empty.
        Assert.Equal((0m, 0m, 0m), await books.StockAsync(factory, item, books.Branch));
    }

    [Fact]
    public async Task Returns_post_credit_and_debit_notes_moving_the_goods_at_their_cost_until_cancelled()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, customer, supplier) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true), await books.PartyAsync(factory, customer: false));
        // The bill is posted before the invoice, because the tuple is evaluated left to right, so
        // 10 units at 60 are in stock before 4 are sold. Neither form names a godown, and stock is
        // read at Main, the default godown set in OpenAsync. The invoice's discount of 40 makes
        // its taxable value 360.
        var (bill, invoice) = (await PostedAsync(client, "PurchaseInvoice", supplier, item, 10, 60), await PostedAsync(client, "SalesInvoice", customer, item, 4, 100, discount: 40));
        // Each case gives the kind, the original document, the quantity returned, the expected
        // note entries, the stock after posting and the original's outstanding after posting. The
        // sales return of 1 of 4 units is a quarter of 360, which is 90, and the customer is
        // credited 106 with tax. Its 60 cost goes back to Inventory, so stock becomes 7 worth 420.
        // The purchase return of 2 units at 60 is 120, and the supplier is debited 142. Stock
        // becomes 4 worth 240, and the bill's 708 (600 plus 108 tax) drops by 142.
        foreach (var (kind, original, qty, note, stock, outstanding) in new[]
        {
            ("SalesReturn", invoice, 1, new[] { (customer, -106m), (books.Sales, 90m), (books.Inventory, 60m), (books.Cogs, -60m) }, (7m, 7m, 420m), 425m - 106m),
            ("PurchaseReturn", bill, 2, new[] { (supplier, 142m), (books.Purchase, -120m) }, (4m, 4m, 240m), 708m - 142m),
        })
        {
            // The return line carries only the item and quantity, with the rate left at 0. The
            // godown is sent blank.
            var id = await CreateAsync(client, $"/{kind}/Create", Form([.. Line(0, item, qty), .. Unused("Lines", 1, 4, "ItemId", "", "Qty", ""),
                "OriginalInvoiceId", original, "GodownId", "", "ReturnDate", "2025-09-10", "Reason", "Damaged"]));
            await DraftListedAsync(client, kind, id);
            Assert.Contains("posted", await ActAsync(client, kind, id, "Post"));
            // Sales and purchase returns are kept in different tables, so the voucher id and
            // return number are read from the table that matches the kind.
            var (voucherId, number) = await Use(factory, sp => kind == "SalesReturn"
                ? sp.GetRequiredService<FinanceDbContext>().SalesReturns.Where(r => r.Id == id).Select(r => new ValueTuple<long, string>(r.VoucherId!.Value, r.ReturnNumber!)).SingleAsync()
                : sp.GetRequiredService<FinanceDbContext>().PurchaseReturns.Where(r => r.Id == id).Select(r => new ValueTuple<long, string>(r.VoucherId!.Value, r.ReturnNumber!)).SingleAsync());
            Assert.Contains(number, await client.GetStringAsync($"/{kind}/Index"));
            // Amounts of 11 or less are dropped before comparing. These are the tax halves, 8.10
            // on the sales note and 10.80 on the purchase note.
            Assert.Equal(note, (await VoucherAsync(factory, voucherId)).Entries.Where(e => Math.Abs(e.Amount) > 11));
            Assert.Equal(outstanding, kind == "SalesReturn" ? (await Use(factory, sp => sp.GetRequiredService<IOutstandingService>().GetInvoiceOutstandingAsync(original)))!.Outstanding
                : (await Use(factory, sp => sp.GetRequiredService<IOutstandingService>().GetPurchaseInvoiceOutstandingAsync(original)))!.Outstanding);
            Assert.Equal(stock, await books.StockAsync(factory, item, books.Main));
            Assert.Contains("cancelled", await ActAsync(client, kind, id, "Cancel", Form("Reason", "Not returned after all")));
            await AssertReversedAsync(factory, voucherId);
            // Each return is cancelled before the next case runs, so both cases start from the 6
            // units worth 360 left after the invoice.
            Assert.Equal((6m, 6m, 360m), await books.StockAsync(factory, item, books.Main));
        }
    }

    [Fact]
    public async Task A_return_of_an_item_on_two_lines_of_its_document_is_priced_at_their_average_rate()
    {
        var (books, client) = await OpenAsync(factory);
        var (item, customer, supplier) = (await books.ItemAsync(factory), await books.PartyAsync(factory, customer: true), await books.PartyAsync(factory, customer: false));
        var originals = new Dictionary<string, long>();
        foreach (var (kind, party) in new[] { ("PurchaseInvoice", supplier), ("SalesInvoice", customer) })
        {
            // Two lines of the same item, 2 at 100 and 2 at 120. Both party fields are sent so the
            // same form data serves both kinds. The purchase runs first so that the sale has
            // stock.
            originals[kind] = await CreateAsync(client, $"/{kind}/Create", Form([.. Line(0, item, 2, 100), .. Line(1, item, 2, 120), "CustomerLedgerId", party, "SupplierLedgerId", party,
                "SupplierInvoiceNumber", "S-" + _tag, "InvoiceDate", "2025-08-20"]));
            // Posted with nothing received or paid, so no receipt or payment voucher is made.
            await ActAsync(client, kind, originals[kind], "Post", Form("AmountReceived", 0, "AmountPaid", 0));
        }
        foreach (var (kind, original) in new[] { ("SalesReturn", originals["SalesInvoice"]), ("PurchaseReturn", originals["PurchaseInvoice"]) })
        {
            var id = await CreateAsync(client, $"/{kind}/Create", Form([.. Line(0, item, 4), .. Unused("Lines", 1, 4, "ItemId", "", "Qty", ""),
                "OriginalInvoiceId", original, "GodownId", "", "ReturnDate", "2025-09-10", "Reason", "Damaged"]));
            Assert.Contains("posted", await ActAsync(client, kind, id, "Post"));
            // Returning all 4 units is priced at the average rate of 110, giving 440 taxable,
            // rather than the 400 or 480 that either line's rate alone would give.
            Assert.Equal(440m, await Use(factory, sp => kind == "SalesReturn" ? sp.GetRequiredService<FinanceDbContext>().SalesReturns.Where(r => r.Id == id).Select(r => r.TaxableTotal).SingleAsync()
                : sp.GetRequiredService<FinanceDbContext>().PurchaseReturns.Where(r => r.Id == id).Select(r => r.TaxableTotal).SingleAsync()));
        }
    }

    [Fact]
    public async Task A_stock_adjustment_adds_and_removes_stock_with_its_cost_and_cancelling_undoes_both()
    {
        var (books, client) = await OpenAsync(factory);
        var (found, lost) = (await books.ItemAsync(factory), await books.ItemAsync(factory));
        await StockInAsync(client, lost, books.Main, 5, 40);
        var id = await CreateAsync(client, "/StockAdjustment/Create", Form(["GodownId", books.Main, "AdjustmentDate", "2025-10-05", "Reason", "Physical count " + _tag,
            "Lines[0].ItemId", found, "Lines[0].Direction", "Increase", "Lines[0].Qty", 8, "Lines[0].Rate", 50,
            "Lines[1].ItemId", lost, "Lines[1].Direction", "Decrease", "Lines[1].Qty", 2, "Lines[1].Rate", "", .. Unused("Lines", 2, 6, "ItemId", "", "Direction", "Increase", "Qty", "", "Rate", "")]));
        await DraftListedAsync(client, "StockAdjustment", id);
        Assert.Contains("Posted", await ActAsync(client, "StockAdjustment", id, "Post"));
        // 8 × 50 = 400 for the item found.
        Assert.Equal((8m, 8m, 400m), await books.StockAsync(factory, found, books.Main));
        // 5 − 2 = 3 units are left, valued 3 × 40 = 120.
        Assert.Equal((3m, 3m, 120m), await books.StockAsync(factory, lost, books.Main));
        Assert.Contains("Physical count " + _tag, await client.GetStringAsync("/StockAdjustment/Index"));
        Assert.Contains("Cancelled", await ActAsync(client, "StockAdjustment", id, "Cancel", Form("Reason", "Recounted")));
        // Cancelling undoes both lines: the added item returns to zero and the removed units come
        // back at 40.
        Assert.Equal((0m, 0m, 0m), await books.StockAsync(factory, found, books.Main));
        Assert.Equal((5m, 5m, 200m), await books.StockAsync(factory, lost, books.Main));
    }

    [Fact]
    public async Task Weighted_average_costs_a_unit_drawn_from_three_equal_layers_at_their_average()
    {
        var (books, client) = await OpenAsync(factory);
        var item = await books.ItemAsync(factory);
        // Three separate one-unit layers are created, at 10, 20 and 30.
        foreach (var rate in new[] { 10m, 20m, 30m }) await StockInAsync(client, item, books.Main, 1, rate);
        // The method is passed as WeightedAverage in the request, not taken from the Fifo setting
        // written by OpenAsync. The expected cost is (10 + 20 + 30) / 3 = 20, while the oldest
        // layer alone would give 10.
        var consumed = await Use(factory, sp => sp.GetRequiredService<IValuationService>().ConsumeStockAsync(new()
        {
            CompanyId = books.CompanyId, ItemId = item, GodownId = books.Main, Qty = 1, Method = StockValuationMethod.WeightedAverage, ReferenceType = "sales_invoice", TxnDate = new(2025, 10, 1),
        }));
        Assert.Equal(20m, decimal.Round(consumed.TotalCost, 2));
    }

    [Fact]
    public async Task A_stock_transfer_moves_quantity_and_cost_between_godowns_and_cancelling_moves_them_back()
    {
        var (books, client) = await OpenAsync(factory);
        var item = await books.ItemAsync(factory);
        // Ten units at 70 are put into Main.
        await StockInAsync(client, item, books.Main, 10, 70);
        var id = await CreateAsync(client, "/StockTransfer/Create", Form([.. Line(0, item, 4), .. Unused("Lines", 1, 6, "ItemId", "", "Qty", ""),
            "FromGodownId", books.Main, "ToGodownId", books.Branch, "TransferDate", "2025-11-03", "Narration", "Restock " + _tag]));
        await DraftListedAsync(client, "StockTransfer", id);
        Assert.Contains("Posted", await ActAsync(client, "StockTransfer", id, "Post"));
        // Four units move with their cost, 4 × 70 = 280, leaving 6 worth 420 at Main.
        Assert.Equal((6m, 6m, 420m), await books.StockAsync(factory, item, books.Main));
        Assert.Equal((4m, 4m, 280m), await books.StockAsync(factory, item, books.Branch));
        Assert.Contains("Restock " + _tag, await client.GetStringAsync("/StockTransfer/Index"));
        Assert.Contains("Cancelled", await ActAsync(client, "StockTransfer", id, "Cancel", Form("Reason", "Not sent")));
        Assert.Equal((10m, 10m, 700m), await books.StockAsync(factory, item, books.Main));
        Assert.Equal((0m, 0m, 0m), await books.StockAsync(factory, item, books.Branch));
    }

    [Fact]
    public async Task A_fixed_asset_is_capitalised_depreciated_moved_and_sold_leaving_its_book_value_and_loss()
    {
        var (books, client) = await OpenAsync(factory);
        var supplier = await books.PartyAsync(factory, customer: false);
        // The asset ledger and the accumulated-depreciation ledger are two separate new ledgers in
        // the same group. The expense ledger is created under Indirect Expenses.
        var (asset, accumulated, expense) = (await books.LedgerAsync(factory, "Plant & Machinery"), await books.LedgerAsync(factory, "Plant & Machinery"),
            await books.LedgerAsync(factory, "Indirect Expenses", LedgerType.Expense));
        await AppFactory.PostFormAsync(client, "/FixedAsset/Category", new() { ["Name"] = "Machines " + _tag, ["DefaultDepreciationMethod"] = "0",
            ["AssetLedgerId"] = $"{asset}", ["AccumulatedDepreciationLedgerId"] = $"{accumulated}", ["DepreciationExpenseLedgerId"] = $"{expense}" }, "/FixedAsset/New");
        // The category form only redirects, so its id is found through the service by its tagged
        // name.
        var category = (await Use(factory, sp => sp.GetRequiredService<IFixedAssetService>().ListAssetCategoriesAsync(books.CompanyId))).Single(c => c.Name == "Machines " + _tag).Id;
        Assert.Contains("Machines " + _tag, await client.GetStringAsync("/FixedAsset/New"));
        // Creates an asset with the given purchase value, no GST, a 10-year life and no residual
        // value. It then capitalises the asset on the purchase date with the capitalised value
        // left blank. The capitalisation voucher checked below carries the full purchase value.
        async Task<long> Capitalised(string code, int value)
        {
            var id = await CreateAsync(client, "/FixedAsset/New", Form("AssetCode", code, "AssetName", "Lathe " + code, "CategoryId", category, "SupplierLedgerId", supplier,
                "PurchaseDate", "2025-04-10", "PurchaseValue", value, "GstAmount", 0, "Location", "Plant A", "UsefulLifeYears", 10, "DepreciationMethod", "0", "ResidualValue", 0));
            await ActAsync(client, "FixedAsset", id, "Capitalize", Form("CapitalizationDate", "2025-04-10", "CapitalizedValue", ""), routeId: true);
            return id;
        }
        Task<RenreRa.Application.DTOs.FixedAssets.AssetWithHistoryDto?> History(long id) => Use(factory, sp => sp.GetRequiredService<IFixedAssetService>().GetAssetWithHistoryAsync(id));
        var lathe = await Capitalised("FA" + _tag, 120000);
        // Depreciation runs from April to September. The 6,000 expected below equals 120,000
        // spread over 10 years, for 6 of 12 months.
        await ActAsync(client, "FixedAsset", lathe, "Depreciate", Form("PeriodStart", "2025-04-01", "PeriodEnd", "2025-09-30"), routeId: true);
        await ActAsync(client, "FixedAsset", lathe, "Transfer", Form("TransferDate", "2025-10-01", "ToLocation", "Plant B", "Reason", "Line moved"), routeId: true);
        var history = (await History(lathe))!;
        // After the transfer the asset is still Active, now at Plant B, with a net book value of
        // 120,000 − 6,000 = 114,000.
        Assert.Equal((FixedAssetStatus.Active, "Plant B", 114000m), (history.Asset.Status, history.Asset.Location, history.NetBookValue));
        Assert.Equal([(asset, 120000m), (supplier, -120000m)], (await VoucherAsync(factory, history.Asset.CapitalizationVoucherId!.Value)).Entries);
        // There must be exactly one depreciation record, and its voucher debits the expense ledger
        // and credits the accumulated ledger.
        Assert.Equal([(expense, 6000m), (accumulated, -6000m)], (await VoucherAsync(factory, Assert.Single(history.Depreciation).VoucherId!.Value)).Entries);
        // Selling for 100,000 against a book value of 114,000 gives a 14,000 loss, which the page
        // shows as -14,000.00.
        Assert.Contains("-14,000.00", await ActAsync(client, "FixedAsset", lathe, "Dispose",
            Form("DisposalDate", "2025-10-15", "DisposalType", "0", "SaleProceeds", 100000, "ReceiptLedgerId", books.Bank, "Reason", "Replaced"), routeId: true));
        Assert.Contains("FA" + _tag, await client.GetStringAsync("/FixedAsset/Index"));
        history = (await History(lathe))!;
        Assert.Equal((FixedAssetStatus.Disposed, 114000m, -14000m), (history.Asset.Status, history.Disposal!.NetBookValue, history.Disposal.GainLoss));
        // The disposal clears the 6,000 of accumulated depreciation and the 120,000 cost, and
        // debits Bank 100,000 and the disposal ledger 14,000. Together these balance to zero.
        Assert.Equal([(accumulated, 6000m), (asset, -120000m), (books.Bank, 100000m), (books.Disposal, 14000m)], (await VoucherAsync(factory, history.Disposal.VoucherId!.Value)).Entries);
        // Scrapped before any depreciation: the whole cost is the loss.
        var scrap = await Capitalised("FB" + _tag, 50000);
        // Disposal type 1 is sent with zero proceeds and without a receipt ledger.
        await ActAsync(client, "FixedAsset", scrap, "Dispose", Form("DisposalDate", "2025-10-15", "DisposalType", "1", "SaleProceeds", 0), routeId: true);
        Assert.Equal([(asset, -50000m), (books.Disposal, 50000m)], (await VoucherAsync(factory, (await History(scrap))!.Disposal!.VoucherId!.Value)).Entries);
    }

    [Fact]
    public async Task A_monthly_budget_for_a_ledger_and_for_a_group_is_compared_with_posted_actuals()
    {
        var (books, client) = await OpenAsync(factory);
        var parent = (await Use(factory, sp => sp.GetRequiredService<ICompanySetupService>().ListAccountGroupsFlatAsync(books.CompanyId))).Single(g => g.Name == "Indirect Expenses").Id;
        // The group sits under Indirect Expenses and affects profit and loss. The ledger created
        // next is given the same name, so both budget rows show "Travel" plus the tag as their
        // target.
        var group = await Use(factory, sp => sp.GetRequiredService<ICompanySetupService>().CreateAccountGroupAsync(books.CompanyId, new() { Name = "Travel " + _tag, ParentGroupId = parent, AffectsPl = true }, null));
        var travel = await books.LedgerAsync(factory, "Travel " + _tag, LedgerType.Expense, name: "Travel " + _tag);
        // Two vouchers of 700 each, dated 10 May: the first is posted and the second stays a
        // draft. The actuals checked below count 700, not 1,400.
        foreach (var post in new[] { "true", "false" })
            await CreateAsync(client, "/Voucher/Create", Form([.. Entry(0, travel, "Debit", 700), .. Entry(1, books.Cash, "Credit", 700), "VoucherTypeCode", "JOURNAL",
                "VoucherDate", "2025-05-10", "PostImmediately", post]));
        foreach (var (target, field, value) in new[] { ("ledger", "LedgerId", travel), ("group", "AccountGroupId", group) })
        {
            // The budget is 500 for April and 500 for May, with June blank, and a 50% alert
            // threshold. A successful save redirects to /Budget.
            var response = await AppFactory.PostFormAsync(client, "/Budget/New", Form("Name", $"Travel {target} {_tag}", "TargetType", target, field, value, "AlertThresholdPct", 50,
                "MonthlyAmounts[0].Label", "2025-04", "MonthlyAmounts[0].Amount", 500, "MonthlyAmounts[1].Label", "2025-05", "MonthlyAmounts[1].Amount", 500,
                "MonthlyAmounts[2].Label", "2025-06", "MonthlyAmounts[2].Amount", ""));
            Assert.Equal("/Budget", response.Headers.Location!.OriginalString);
        }
        var page = await client.GetStringAsync("/Budget/Index");
        foreach (var target in new[] { "ledger", "group" })
            Assert.Matches($@"<td>Travel {target} {_tag}</td>\s*<td>Travel {_tag}</td>[\s\S]*?1,000.00</td>\s*<td class=""text-end"">700.00</td>[\s\S]*?70.0</td>\s*<td>Warning</td>", page);
        // With an April-only range, the ledger budget is 500 and the actual is 0, because both
        // vouchers are dated in May.
        Assert.Matches($@"<td>Travel ledger {_tag}</td>[\s\S]*?500.00</td>\s*<td class=""text-end"">0.00</td>", await client.GetStringAsync("/Budget/Index?fromDate=2025-04-01&toDate=2025-04-30"));
    }
}

/// <summary>The demo company's masters the documents need, arranged through the program's own services and forms, and readers of what documents leave.</summary>
public sealed record Books(long CompanyId, long FyId, long Cash, long Bank, long Sales, long Purchase, long Inventory, long Cogs, long Disposal,
    long Main, long Branch, long Unit, long Gst18)
{
    /// <summary>Arranges the masters and signs in on the demo company and its 2025-26 year, as a user would pick them from the top bar.</summary>
    public static async Task<(Books, HttpClient)> OpenAsync(AppFactory factory, string? terms = null, string? footer = null)
    {
        // All masters are found by fixed code or name and created only when missing, so every test
        // on the shared demo company reuses the same ledgers, godowns, unit and GST rate.
        var books = await Use(factory, async sp =>
        {
            var (setup, masters) = (sp.GetRequiredService<ICompanySetupService>(), sp.GetRequiredService<IMasterDataService>());
            // Single throws unless exactly one company has the demo name, so the demo data must
            // already be seeded.
            var company = (await setup.ListCompaniesAsync()).Single(c => c.Name == "Demo Company Pvt Ltd").Id;
            var (groups, ledgers, godowns) = (await setup.ListAccountGroupsFlatAsync(company), await setup.ListLedgersAsync(company), await masters.ListGodownsAsync(company));
            // Ledgers default to the Duties & Taxes group with type General. The settings below
            // use this for their tax, round-off and TCS ledgers.
            async Task<long> Ledger(string code, string group = "Duties & Taxes", LedgerType type = LedgerType.General) => ledgers.FirstOrDefault(l => l.Code == code)?.Id
                ?? await setup.CreateLedgerAsync(company, new() { Code = code, Name = "Doc " + code, AccountGroupId = groups.Single(g => g.Name == group).Id, LedgerType = type }, null);
            async Task<long> Godown(string code) => godowns.FirstOrDefault(g => g.Code == code)?.Id ?? await masters.CreateGodownAsync(company, new() { Code = code, Name = "Doc " + code });
            // The arguments follow the record's positional order: company, year, Cash, Bank,
            // Sales, Purchase, Inventory, COGS, Disposal, then the Main and Branch godowns, the
            // unit and the 18% rate.
            var books = new Books(company, (await setup.ListFinancialYearsAsync(company)).Single(f => f.Code == "2025-26").Id, await Ledger("CASH"),
                await Ledger("DOC-BANK", "Bank Accounts", LedgerType.Bank), await Ledger("DOC-SALES", "Direct Income", LedgerType.Income),
                await Ledger("DOC-PURCH", "Direct Expenses", LedgerType.Expense), await Ledger("DOC-INV", "Other Current Assets"),
                await Ledger("DOC-COGS", "Direct Expenses", LedgerType.Expense), await Ledger("DOC-DISPOSAL", "Indirect Income", LedgerType.Income), await Godown("DOC-MAIN"), await Godown("DOC-BR"),
                (await masters.ListUnitsAsync(company)).FirstOrDefault(u => u.ShortName == "dnos")?.Id ?? await masters.CreateUnitAsync(company, new() { Name = "Doc numbers", ShortName = "dnos" }),
                (await masters.ListGstRatesAsync(company)).FirstOrDefault(g => g.Name == "Doc GST 18")?.Id ?? await masters.CreateGstRateAsync(company, new() { Name = "Doc GST 18", Rate = 18m }));
            var s = await setup.GetCompanySettingsAsync(company);
            // Each setting is copied from the stored values except the ones set here. Null terms
            // or footer keep what is stored. The posting ledgers, the default godown (Main), Block
            // on negative stock, Fifo valuation and no credit-limit check are set on every call.
            await setup.UpdateCompanySettingsAsync(company, new()
            {
                Name = s.Name, LegalName = s.LegalName, Gstin = s.Gstin, Pan = s.Pan, Phone = s.Phone, Email = s.Email, Address = s.Address, City = s.City, State = s.State, StateCode = s.StateCode,
                Pincode = s.Pincode, InvoiceTerms = terms ?? s.InvoiceTerms, InvoiceFooterNote = footer ?? s.InvoiceFooterNote, RetainedEarningsLedgerId = s.RetainedEarningsLedgerId,
                MigrationOpeningBalanceLedgerId = s.MigrationOpeningBalanceLedgerId, DefaultCustomerLedgerId = s.DefaultCustomerLedgerId, PdcReceivableLedgerId = s.PdcReceivableLedgerId,
                PdcPayableLedgerId = s.PdcPayableLedgerId, TdsPayableLedgerId = s.TdsPayableLedgerId, BankChargesLedgerId = s.BankChargesLedgerId, AssetDisposalLedgerId = books.Disposal,
                SalesLedgerId = books.Sales, PurchaseLedgerId = books.Purchase, InventoryLedgerId = books.Inventory, CogsLedgerId = books.Cogs, DefaultGodownId = books.Main,
                OutputCgstLedgerId = await Ledger("CGST-OUT"), OutputSgstLedgerId = await Ledger("SGST-OUT"), OutputIgstLedgerId = await Ledger("IGST-OUT"), RoundOffLedgerId = await Ledger("ROUND-OFF"),
                InputCgstLedgerId = await Ledger("DOC-CGST-IN"), InputSgstLedgerId = await Ledger("DOC-SGST-IN"), InputIgstLedgerId = await Ledger("DOC-IGST-IN"), TcsPayableLedgerId = await Ledger("DOC-TCS"),
                NegativeStockPolicy = NegativeStockPolicy.Block, StockValuationMethod = StockValuationMethod.Fifo, CreditLimitPolicy = CreditLimitPolicy.None,
            });
            return books;
        });
        // The client signs in and then posts the company switch and the year switch as forms, the
        // same way the top bar does.
        var client = await factory.SignInAsync();
        await AppFactory.PostFormAsync(client, "/Company/Switch", Form("companyId", books.CompanyId), "/");
        await AppFactory.PostFormAsync(client, "/FinancialYear/Switch", Form("financialYearId", books.FyId), "/");
        return (books, client);
    }

    /// <summary>
    /// Creates a new ledger under the named group with a random "DL" code. The name defaults to
    /// that code.
    /// </summary>
    public Task<long> LedgerAsync(AppFactory factory, string group, LedgerType type = LedgerType.General, string? name = null) => Use(factory, async sp =>
    {
        var (setup, code) = (sp.GetRequiredService<ICompanySetupService>(), "DL" + Guid.NewGuid().ToString("N")[..8]);
        var groupId = (await setup.ListAccountGroupsFlatAsync(CompanyId)).Single(g => g.Name == group).Id;
        return await setup.CreateLedgerAsync(CompanyId, new() { Code = code, Name = name ?? code, AccountGroupId = groupId, LedgerType = type }, null);
    });
    /// <summary>
    /// The code is appended to any given prefix through `code +=`, and the same string becomes the
    /// name. Each item uses the shared unit and the 18% GST rate, which gives every invoice line in
    /// these tests 18% tax.
    /// </summary>
    public Task<long> ItemAsync(AppFactory factory, string code = "") => Use(factory, sp => sp.GetRequiredService<IMasterDataService>().CreateItemAsync(CompanyId,
        new() { Code = code += "DI" + Guid.NewGuid().ToString("N")[..8], Name = code, UnitId = Unit, GstRateId = Gst18, HsnSac = "8471", ConversionFactor = 1m }, null));

    /// <summary>
    /// Creates a customer or supplier in state code 21 and returns its ledger id. The forms expect
    /// that id as the party, and the vouchers record it.
    /// </summary>
    public Task<long> PartyAsync(AppFactory factory, bool customer, string code = "") => Use(factory, async sp =>
    {
        var (masters, request) = (sp.GetRequiredService<IMasterDataService>(), new CreatePartyRequest { Code = code += "DP" + Guid.NewGuid().ToString("N")[..8], Name = code, StateCode = "21" });
        return (customer ? await masters.CreateCustomerAsync(CompanyId, request, null) : await masters.CreateSupplierAsync(CompanyId, request, null)).LedgerId;
    });
    /// <summary>
    /// Creates and posts a one-line increase dated 2 April 2025, before every other document date
    /// used here, so later documents find the stock.
    /// </summary>
    public static async Task StockInAsync(HttpClient client, long item, long godown, decimal qty, decimal rate) => await ActAsync(client, "StockAdjustment", await CreateAsync(client, "/StockAdjustment/Create",
        Form("GodownId", godown, "AdjustmentDate", "2025-04-02", "Reason", "Opening count", "Lines[0].ItemId", item, "Lines[0].Direction", "Increase", "Lines[0].Qty", qty, "Lines[0].Rate", rate)), "Post");

    /// <summary>
    /// Creates a one-line invoice or bill for 20 August 2025 and posts it with zero received and
    /// zero paid. Both party fields and a random supplier invoice number are sent, so one helper
    /// serves sales and purchase.
    /// </summary>
    public static async Task<long> PostedAsync(HttpClient client, string kind, long party, long item, decimal qty, decimal rate, decimal discount = 0)
    {
        var id = await CreateAsync(client, $"/{kind}/Create", Form([.. Line(0, item, qty, rate), "Lines[0].DiscountAmount", discount, "CustomerLedgerId", party, "SupplierLedgerId", party,
            "SupplierInvoiceNumber", "S-" + Guid.NewGuid().ToString("N")[..8], "InvoiceDate", "2025-08-20"]));
        await ActAsync(client, kind, id, "Post", Form("AmountReceived", 0, "AmountPaid", 0));
        return id;
    }

    /// <summary>
    /// On-hand quantity is summed from stock ledger rows as QtyIn − QtyOut, and the quantity and
    /// value come from the valuation layers. Tests compare all three so that the two records are
    /// checked to agree.
    /// </summary>
    public Task<(decimal OnHand, decimal LayerQty, decimal Value)> StockAsync(AppFactory factory, long item, long godown) => Use(factory, async sp =>
    {
        var onHand = await sp.GetRequiredService<FinanceDbContext>().StockLedgers.Where(s => s.ItemId == item && s.GodownId == godown).SumAsync(s => s.QtyIn - s.QtyOut);
        var layers = await sp.GetRequiredService<IValuationService>().GetValuationSummaryAsync(CompanyId, item, godown);
        return (onHand, layers.Qty, layers.Value);
    });

    /// <summary>
    /// Each read runs in a new service scope, which is disposed after the read finishes.
    /// </summary>
    public static async Task<T> Use<T>(AppFactory factory, Func<IServiceProvider, Task<T>> read)
    {
        await using var scope = factory.Scope();
        return await read(scope.ServiceProvider);
    }

    /// <summary>
    /// Alternating key and value arguments become form fields, with null values sent as "". An odd
    /// last argument is ignored. A non-string key throws, and so does a repeated key, because
    /// ToDictionary rejects duplicates.
    /// </summary>
    public static Dictionary<string, string> Form(params object?[] pairs) =>
        Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => (string)pairs[2 * i]!, i => pairs[2 * i + 1]?.ToString() ?? "");
    /// <summary>
    /// Rate defaults to 0, which the return and transfer forms send when only the item and quantity
    /// matter.
    /// </summary>
    public static object?[] Line(int i, long item, decimal qty, decimal rate = 0m) => [$"Lines[{i}].ItemId", item, $"Lines[{i}].Qty", qty, $"Lines[{i}].Rate", rate];
    public static object?[] Entry(int i, long ledger, string side, decimal amount) => [$"Entries[{i}].LedgerId", ledger, $"Entries[{i}].EntryType", side, $"Entries[{i}].Amount", amount];
    /// <summary>The rows from <paramref name="from"/> up to <paramref name="to"/> of a line form, left unused and sent as a browser sends them: each cell with its (cell, value) pair.</summary>
    public static object?[] Unused(string rows, int from, int to, params object?[] cells) =>
        [.. Enumerable.Range(from, to - from).SelectMany(i => Enumerable.Range(0, cells.Length / 2).SelectMany(c => new[] { $"{rows}[{i}].{cells[2 * c]}", cells[2 * c + 1] }))];
    /// <summary>
    /// The index must link the draft to its details under the "(draft)" label.
    /// </summary>
    public static async Task DraftListedAsync(HttpClient client, string kind, long id) =>
        Assert.Contains($"<a href=\"/{kind}/Details/{id}\">(draft)</a>", await client.GetStringAsync($"/{kind}/Index"));

    /// <summary>
    /// Success is a 302 redirect. On failure the response body, which can hold the form's
    /// validation errors, becomes the assertion message. The new id is the last segment of the
    /// Location header, as in /Voucher/Details/42 giving 42.
    /// </summary>
    public static async Task<long> CreateAsync(HttpClient client, string url, Dictionary<string, string> fields)
    {
        var response = await AppFactory.PostFormAsync(client, url, fields);
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        return long.Parse(response.Headers.Location!.OriginalString.Split('/')[^1]);
    }

    /// <summary>
    /// Id is added to the fields unless it is already there. When routeId is set, or Id is the only
    /// field, the id goes into the route instead, as in /Voucher/Post/42. Otherwise the fields are
    /// posted to /{controller}/{action}. The action must redirect, and the page it redirects to is
    /// returned for checking.
    /// </summary>
    public static async Task<string> ActAsync(HttpClient client, string controller, long id, string action, Dictionary<string, string>? fields = null, bool routeId = false)
    {
        (fields ??= []).TryAdd("Id", id.ToString());
        var response = await AppFactory.PostFormAsync(client, routeId || fields.Count == 1 ? $"/{controller}/{action}/{id}" : $"/{controller}/{action}", fields, $"/{controller}/Details/{id}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await client.GetStringAsync(response.Headers.Location!.OriginalString);
    }

    public static Task<(VoucherStatus Status, List<(long Ledger, decimal Amount)> Entries)> VoucherAsync(AppFactory factory, long id) => Use(factory, async sp =>
    {
        var db = sp.GetRequiredService<FinanceDbContext>();
        // Entries are ordered by line number and signed debit-positive, so a credit of 1,500 reads
        // as −1,500.
        var entries = await db.VoucherEntries.Where(e => e.VoucherId == id).OrderBy(e => e.LineNo)
            .Select(e => new ValueTuple<long, decimal>(e.LedgerId, e.EntryType == BalanceType.Debit ? e.Amount : -e.Amount)).ToListAsync();
        // Every voucher read here must balance to zero, so each entry list a test checks has also
        // been checked for balance.
        Assert.Equal(0m, entries.Sum(e => e.Item2));
        return (await db.Vouchers.Where(v => v.Id == id).Select(v => v.Status).SingleAsync(), entries);
    });

    public static async Task AssertReversedAsync(AppFactory factory, long id)
    {
        // SingleAsync requires exactly one voucher that records this one as the voucher it
        // reverses.
        var reversal = await Use(factory, sp => sp.GetRequiredService<FinanceDbContext>().Vouchers.Where(v => v.ReversalOfVoucherId == id).Select(v => v.Id).SingleAsync());
        var (original, mirror) = (await VoucherAsync(factory, id), await VoucherAsync(factory, reversal));
        Assert.Equal((VoucherStatus.Cancelled, VoucherStatus.Posted), (original.Status, mirror.Status));
        // The mirror must hit the same ledgers in the same order, with each amount negated.
        Assert.Equal(original.Entries.Select(e => (e.Ledger, -e.Amount)), mirror.Entries);
    }
}
