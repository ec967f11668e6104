/*
 * Drives the web app over HTTP with the client and documents from ReportScenario and checks what
 * the pages render. It reads each report page's figures from its rendered text, checks the GSTR-1
 * JSON and bulk payment CSV downloads, and rebuilds the Excel export payload from a rendered
 * table. It also checks that bad export payloads and GST periods are refused. Text flattens HTML
 * into single-spaced words so an expected string can match a table row as its cells in order, and
 * Fill swaps placeholders for scenario values in both URLs and expected text.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using RenreRa.Application.Interfaces;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Reports;

/// <summary>Every report page through HTTP, its figures read off the page against the documents of <see cref="ReportScenario"/>.</summary>
[Collection(nameof(AppCollection))]
public sealed class ReportPagesTests(AppFactory factory)
{
    /// <summary>The page opens with 200 and its text holds <paramref name="expected"/> (cells in a row, tags dropped) and not <paramref name="absent"/>; {x} is a scenario value.</summary>
    [Theory]
    [InlineData("/AccountingReport/Ledger?ledgerId={customerId}", "Total / closing balance 944.00 554.00 390.00 Dr")]
    [InlineData("/AccountingReport/TrialBalance", "{customer} 0.00 0.00 944.00 554.00 390.00 0.00")]
    [InlineData("/AccountingReport/ProfitAndLoss", "Direct Income Sales {tag} 500.00")]
    [InlineData("/AccountingReport/BalanceSheet", "Sundry Debtors {customer} 390.00")]
    [InlineData("/AccountingReport/PartyOutstanding", "{customer} 390.00")]
    [InlineData("/Reporting/CashBook?ledgerId={cashId}", "Total / closing balance 10,000.00 300.00 9,700.00 Dr")]
    [InlineData("/Reporting/BankBook?bankLedgerId={bankId}", "{receipt} Receipt Receipt 200.00 40,200.00 Dr")]
    [InlineData("/Reporting/BankBook?bankLedgerId={bankId}&fromDate=2025-07-01", "Total / closing balance 0.00 8,000.00 31,200.00 Dr")]
    [InlineData("/Reporting/DayBook?status=Cancelled", "{saleB} Sales {customer} Sales Invoice 354.00 Cancelled", "{saleA}")]
    [InlineData("/Reporting/SalesRegister", "Total 500.00 45.00 45.00 0.00 590.00 200.00 0.00 390.00")]
    [InlineData("/Reporting/SalesRegister?status=Cancelled", "{saleB} 05-Jun-2025 {customer} {customerGstin} Cancelled", "{saleA}")]
    [InlineData("/Reporting/PurchaseRegister", "Total 2,000.00 180.00 180.00 0.00 2,360.00 1,000.00 0.00")]
    [InlineData("/Reporting/ItemWise", "{item} 0.00 20.00 2,000.00 2.00 500.00 0.00 0.00 0.00 0.00 18.00 1,800.00 200.00 300.00")]
    [InlineData("/Reporting/ItemWise?fromDate=2025-06-01", "{item} 20.00 0.00 0.00 2.00 500.00 0.00 0.00 0.00 0.00 18.00 1,800.00 200.00 300.00")]
    [InlineData("/Reporting/StockSummary", "{item} PCS 18.00 100.00 1,800.00")]
    [InlineData("/Reporting/GodownStock", "Godown {tag} I{tag} {item} PCS 18.00")]
    [InlineData("/Reporting/StockLedger?itemId={itemId}", "Total / closing 21.00 3.00 18.00")]
    [InlineData("/Reporting/StockValuation", "{item} 18.00 100.00 1,800.00")]
    [InlineData("/Reporting/CostCentreReport", "Centre {tag} 0.00 300.00 -300.00")]
    [InlineData("/Reporting/OutstandingReconciliation", "{customer} 390.00 0.00 390.00 390.00 0.00")]
    [InlineData("/Reporting/OutstandingReconciliation?asOf=2025-06-12", "{supplier} 2,360.00 0.00 2,360.00 2,360.00 0.00")]
    [InlineData("/Reporting/Diagnostics", "Missing ledger configuration: Default godown", "does not match invoice-wise outstanding")]
    [InlineData("/Reporting/AssetRegister", "{asset} Desk {tag} Furniture 01-Jul-2025 Active 12,000.00 200.00 11,800.00")]
    [InlineData("/Reporting/AssetDepreciationReport", "{asset} Desk {tag} 12,000.00 200.00 11,800.00")]
    [InlineData("/Reporting/CashFlow", "Operating activities -1,100.00 Investing activities -8,000.00 Financing activities 50,000.00 Net change in cash 40,900.00")]
    [InlineData("/Reporting/FundsFlow", "Financing 50,000.00 Total 50,000.00")]
    [InlineData("/Reporting/GstFiling", "GSTIN {gstin}")]
    [InlineData("/Reporting/GstFilingGstr3b?period=2025-06", "3.1(a) Outward taxable supplies 500.00 0.00 45.00 45.00")]
    [InlineData("/GstRegister", "{saleA} {customer} {customerGstin} 94036000 21 Intrastate posted 500.00 45.00 45.00 0.00", "{saleB}")]
    [InlineData("/Analytics/Customers", "{customer} 590.00 1 590.00 390.00 01-Jun-2025 300.00 {item}")]
    [InlineData("/Analytics/Suppliers", "{supplier} 2,360.00 1 2,360.00 1,360.00 10-May-2025 {item}")]
    [InlineData("/Analytics/Items", "{item} 0.00 20.00 2,000.00 2.00 500.00 0.00 0.00 18.00 1,800.00 200.00 300.00 60.0 1 Slow")]
    [InlineData("/Analytics/Profitability?groupBy=Item", "{item} 500.00 200.00 300.00")]
    [InlineData("/Analytics/Profitability?groupBy=Category", "Category {tag} 500.00 200.00 300.00")]
    [InlineData("/Analytics/Profitability?groupBy=Customer", "{customer} 500.00 200.00 300.00")]
    [InlineData("/Analytics/Profitability?groupBy=Invoice", "{saleA} 500.00 200.00 300.00", "{saleB}")]
    [InlineData("/Analytics/Expenses", "Rent {tag} Indirect Expenses 300.00")]
    [InlineData("/Analytics/MonthlySummary?month=2025-06-01", "Sales 590.00 0.00 0.00 Purchases 0.00 2,360.00 0.00 Gross profit 390.00 0.00 0.00 Operating expenses 300.00 0.00 0.00")]
    [InlineData("/Outstanding/Receivables", "{saleA} 01-Jun-2025 16-Jun-2025 {customer} 590.00 390.00", "{saleB}")]
    [InlineData("/Outstanding/Payables", "{purchase} 10-May-2025 09-Jun-2025 {supplier} 2,360.00 1,360.00")]
    [InlineData("/Outstanding/CustomerAgeing?asOf=2025-07-20", "Current 1-15 16-45 46+ Total {customer} 0.00 0.00 390.00 0.00 390.00")]
    [InlineData("/Outstanding/SupplierAgeing?asOf=2025-08-10", "{supplier} 0.00 0.00 0.00 1,360.00 1,360.00")]
    [InlineData("/Outstanding/CustomerStatement?customerId={customerId}", "{receipt} Receipt Receipt 200.00 744.00 Dr")]
    [InlineData("/Outstanding/SupplierStatement?supplierId={supplierId}", "{payment} Payment Payment 1,000.00 1,360.00 Cr")]
    [InlineData("/Outstanding/CollectionDashboard", "Total outstanding 390.00")]
    [InlineData("/Outstanding/PaymentDueDashboard", "Total outstanding 1,360.00")]
    public async Task Each_report_page_shows_the_figures_of_the_posted_documents(string url, string expected, string? absent = null)
    {
        var s = await ReportScenario.GetAsync(factory);
        var client = await s.ClientAsync(factory);

        // Fill runs on the URL as well, so query strings such as ledgerId={customerId} carry the
        // ids of the scenario's records.
        var response = await client.GetAsync(Fill(s, url));

        // The text is flattened before the status check so that a failure message can include up
        // to 2000 characters of whatever page came back.
        var text = Text(await response.Content.ReadAsStringAsync());
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{response.StatusCode}: {text[..Math.Min(text.Length, 2000)]}");
        // The expected string must appear as one unbroken run of flattened text, so a row's cells
        // have to be adjacent and in order; for example, the customer ledger's 944.00 debit less
        // 554.00 credit gives 390.00 Dr, the same 390.00 the trial balance, balance sheet and
        // outstanding pages must show.
        Assert.Contains(Fill(s, expected), text);
        // The absent value proves a filter took effect: the Cancelled filter must show saleB but
        // not saleA, while the GST register, receivables and invoice profitability show saleA
        // without saleB.
        if (absent is not null) Assert.DoesNotContain(Fill(s, absent), text);
    }

    [Fact]
    public async Task The_gstr1_json_and_the_bulk_payment_csv_download_with_the_documents()
    {
        var s = await ReportScenario.GetAsync(factory);
        var client = await s.ClientAsync(factory);

        // The period 2025-06 is expected to come back as file gstr1-2025-06.json with return
        // period 062025, month before year.
        var json = await client.GetAsync("/Reporting/GstFilingGstr1?period=2025-06");
        var csv = await AppFactory.PostFormAsync(client, "/Outstanding/BulkPaymentExport", new() { ["invoiceId"] = s.Purchase.Id.ToString() }, "/Outstanding/Payables");

        Assert.Equal(("application/json", "gstr1-2025-06.json"), (json.Content.Headers.ContentType?.MediaType, json.Content.Headers.ContentDisposition?.FileName));
        var gstr1 = JsonSerializer.Deserialize<Gstr1Json>(await json.Content.ReadAsStringAsync())!;
        Assert.Equal((s.Gstin, "062025"), (gstr1.Gstin, gstr1.ReturnPeriod));
        // The nested Single calls require exactly one B2B entry for the customer's GSTIN and
        // exactly one invoice in it; its value of 590 is the 500 taxable plus the 45 and 45 tax
        // shown on the sales register.
        var invoice = Assert.Single(Assert.Single(gstr1.B2b, b => b.Ctin == s.CustomerGstin).Invoices);
        Assert.Equal((s.SaleA.Number, 590m, 500m), (invoice.Number, invoice.Value, invoice.Items.Sum(i => i.Detail.Taxable)));
        Assert.Equal(("text/csv", "bulk-payment-export.csv"), (csv.Content.Headers.ContentType?.MediaType, csv.Content.Headers.ContentDisposition?.FileName));
        // Empty entries are dropped so a trailing CRLF does not count as an extra line.
        var lines = (await csv.Content.ReadAsStringAsync()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // A header and one row: 1360.00 is the 2,360.00 purchase less the 1,000.00 payment, the
        // account number is 50100 followed by the first four characters of Tag (so Tag needs at
        // least four), and the trailing comma leaves Note empty.
        Assert.Equal(["Beneficiary Name,Account Number,IFSC Code,Amount,Payment Type,Narration,Note", $"{s.Supplier},50100{s.Tag[..4]},HDFC0001234,1360.00,NEFT,Payment - {s.Supplier},"], lines);
    }

    [Fact]
    public async Task The_excel_export_of_an_on_screen_table_holds_its_rows()
    {
        var s = await ReportScenario.GetAsync(factory);
        var client = await s.ClientAsync(factory);
        var page = await client.GetStringAsync("/Reporting/SalesRegister");
        // What wwwroot/js/export.js posts: the table's title, header cells and body rows.
        var table = Regex.Match(page, "<table[^>]*id=\"sales-register-table\".*?</table>", RegexOptions.Singleline).Value;
        // Everything before the first tbody counts as the header; index [1] below throws if the
        // table has no tbody.
        var headers = Regex.Matches(table.Split("<tbody>")[0], "<th[^>]*>(.*?)</th>").Select(m => Text(m.Groups[1].Value)).ToList();
        // Only rows written as a bare tr tag match, and each cell is flattened with Text just as
        // the page check does.
        var rows = Regex.Matches(table.Split("<tbody>")[1].Split("</tbody>")[0], "<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(r => Regex.Matches(r.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Select(c => Text(c.Groups[1].Value)).ToList()).ToList();
        // The payload has the title, header texts and row cell lists; the expected file name below
        // is that title in lower case with a hyphen for the space.
        var payload = JsonSerializer.Serialize(new { title = "Sales register", headers, rows });

        var response = await AppFactory.PostFormAsync(client, "/Export/Excel", new() { ["payload"] = payload }, "/Reporting/SalesRegister");

        Assert.Equal("sales-register.xlsx", response.Content.Headers.ContentDisposition?.FileName);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // RangeUsed returns null on an empty sheet, hence the null-forgiving operator; each used
        // row becomes a list of cell strings.
        var sheet = workbook.Worksheets.Single().RangeUsed()!.Rows().Select(r => r.Cells().Select(c => c.GetString()).ToList()).ToList();
        Assert.Contains(sheet, r => r.SequenceEqual(headers));
        // Index 9 is the invoice total (500.00 taxable plus 45.00, 45.00 and 0.00 tax gives
        // 590.00) and index 12 is what remains after the 200.00 received, 390.00, in the same
        // column order as the register's Total row.
        Assert.Contains(sheet, r => r.Take(5).SequenceEqual([s.SaleA.Number, "01-Jun-2025", s.Customer, s.CustomerGstin, "Posted"]) && r[9] == "590.00" && r[12] == "390.00");
        Assert.Contains(sheet, r => r[0] == s.SaleB.Number && r[4] == "Cancelled");
    }

    [Fact]
    public async Task A_malformed_export_payload_and_a_gst_period_in_the_wrong_form_are_refused()
    {
        var s = await ReportScenario.GetAsync(factory);
        var client = await s.ClientAsync(factory);

        // Text that is not JSON, the JSON literal null, and an object without rows must all get
        // the same 400 response with the same message.
        foreach (var payload in new[] { "{not json", "null", "{\"title\":\"x\",\"headers\":[\"A\"]}" })
        {
            var refused = await AppFactory.PostFormAsync(client, "/Export/Excel", new() { ["payload"] = payload }, "/Reporting/SalesRegister");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Malformed export payload.", await refused.Content.ReadAsStringAsync());
        }
        // A period must be year, then a two-digit month: 2025-6 lacks the leading zero, 06-2025 is
        // reversed, and the last URL gives none; each is expected to redirect to the GST filing
        // page.
        foreach (var url in new[] { "/Reporting/GstFilingGstr1?period=2025-6", "/Reporting/GstFilingGstr3b?period=06-2025", "/Reporting/GstFilingGstr1" })
        {
            var refused = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
            Assert.Equal("/Reporting/GstFiling", refused.Headers.Location?.OriginalString);
            // The message is read on a separate GET after the redirect, so it must still be shown
            // on the request that follows the refusal.
            Assert.Contains("Pick a valid period.", Text(await client.GetStringAsync("/Reporting/GstFiling")));
        }
    }

    /// <summary>
    /// Tags become spaces rather than vanishing so adjacent cells stay apart, e.g.
    /// &lt;td&gt;590.00&lt;/td&gt;&lt;td&gt;390.00&lt;/td&gt; gives 590.00 390.00; entities are
    /// decoded only after tags are stripped, so an encoded angle bracket survives as text; then
    /// whitespace runs collapse to one space.
    /// </summary>
    private static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim();

    /// <summary>
    /// Each placeholder ends in a closing brace, so {customer} never matches inside {customerGstin}
    /// or {customerId}; a placeholder not listed here stays literal and makes the assertion that
    /// uses it fail.
    /// </summary>
    private static string Fill(ReportScenario s, string text) => text
        .Replace("{customerId}", s.CustomerId.ToString()).Replace("{supplierId}", s.SupplierId.ToString()).Replace("{itemId}", s.ItemId.ToString())
        .Replace("{cashId}", s.CashId.ToString()).Replace("{bankId}", s.BankId.ToString()).Replace("{tag}", s.Tag).Replace("{customerGstin}", s.CustomerGstin)
        .Replace("{customer}", s.Customer).Replace("{supplier}", s.Supplier).Replace("{item}", s.Item).Replace("{gstin}", s.Gstin)
        .Replace("{saleA}", s.SaleA.Number).Replace("{saleB}", s.SaleB.Number).Replace("{purchase}", s.Purchase.Number).Replace("{receipt}", s.ReceiptNumber)
        .Replace("{payment}", s.PaymentNumber).Replace("{asset}", s.AssetCode);
}
