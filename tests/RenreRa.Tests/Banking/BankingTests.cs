/*
 * Drives receipts, payments, cheques, cheque printing and statement reconciliation through the
 * program's own web forms, then checks the outcome by reading the database and services through a
 * fresh DI scope. Each test calls ArrangeAsync for its own bank ledger, customer, supplier and
 * posted documents, then ClientAsync for a signed-in client on the demo company and year.
 * PostAsync fetches an antiforgery token from a form page, posts, and insists on a redirect, and
 * IdFrom takes the new record's id from that redirect. All tests share one AppFactory and so one
 * database, which is why every created code, name and reference carries _tag.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using RenreRa.Tests.Support;
using Xunit;

namespace RenreRa.Tests.Banking;

/// <summary>Receipts, payments, cheques, cheque printing and bank reconciliation through the web forms, on the demo company.</summary>
[Collection(nameof(AppCollection))]
public sealed partial class BankingTests(AppFactory factory)
{
    /// <summary>
    /// Six upper-case hex characters from a new GUID. xUnit builds a class instance per test, so
    /// each test appends its own tag to codes, names, cheque numbers and statement references. This
    /// keeps them apart in the shared database and lets Shows and Line find only this test's rows.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

    /// <summary>The customer and the supplier each have two open documents; the first is the one the forms allocate to.</summary>
    private sealed record Setup(long CompanyId, long FyId, long Bank, long Customer, long Invoice, long Supplier, long Bill, long ChequeMode, long NeftMode);

    [Fact]
    public async Task A_receipt_allocated_to_an_invoice_lowers_its_outstanding_when_posted_and_restores_it_when_cancelled()
    {
        // Each test arranges its own data, so the invoice, customer and bank here belong to no
        // other test.
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        var before = await OutstandingAsync(s.Invoice, sales: true);
        var page = $"/Receipt/Create?customerId={s.Customer}";
        // Only the invoice's row gets 400, so 400 of the 500 received is allocated and 100 stays
        // unallocated on the receipt.
        var form = await GridAsync(client, page, s.Invoice, "400");
        form["CustomerLedgerId"] = $"{s.Customer}"; form["ReceiptDate"] = "2025-11-10"; form["Amount"] = "500"; form["PaymentModeId"] = $"{s.NeftMode}";
        // PostImmediately false leaves a draft, and the outstanding check below shows that a draft
        // allocates nothing yet.
        form["PaymentLedgerId"] = $"{s.Bank}"; form["ReferenceNumber"] = "UTR" + _tag; form["PostImmediately"] = "false";
        // The token comes from the same customer-filtered create page the grid was read from.
        var id = IdFrom(await PostAsync(client, "/Receipt/Create", form, page));
        Assert.Equal(ReceiptPaymentStatus.Draft, (await ReceiptAsync(id)).Status);
        Assert.Equal(before, await OutstandingAsync(s.Invoice, sales: true));

        await PostAsync(client, "/Receipt/Post", new() { ["id"] = $"{id}" }, $"/Receipt/Details/{id}");
        var receipt = await ReceiptAsync(id);
        Assert.Equal(ReceiptPaymentStatus.Posted, receipt.Status);
        // Posting lowers the outstanding by the 400 allocated, not by the 500 received.
        Assert.Equal(before - 400m, await OutstandingAsync(s.Invoice, sales: true));
        var entries = await EntriesAsync(receipt.VoucherId!.Value);
        // The voucher carries the full 500 on both sides: the bank is debited and the customer
        // credited.
        Assert.Contains((s.Bank, BalanceType.Debit, 500m), entries);
        Assert.Contains((s.Customer, BalanceType.Credit, 500m), entries);
        Assert.Contains(receipt.ReceiptNumber!, await client.GetStringAsync($"/Receipt/Details/{id}"));

        // Cancelling undoes all three effects: the receipt and its voucher become Cancelled, and
        // the invoice's outstanding returns to its value before the receipt.
        await PostAsync(client, "/Receipt/Cancel", new() { ["Id"] = $"{id}", ["Reason"] = "Entered twice" }, $"/Receipt/Details/{id}");
        Assert.Equal(ReceiptPaymentStatus.Cancelled, (await ReceiptAsync(id)).Status);
        Assert.Equal(VoucherStatus.Cancelled, await DbAsync(db => db.Vouchers.Where(v => v.Id == receipt.VoucherId).Select(v => v.Status).SingleAsync()));
        Assert.Equal(before, await OutstandingAsync(s.Invoice, sales: true));
    }

    [Fact]
    public async Task A_receipt_cheque_bounces_and_a_post_dated_cheque_clears_into_the_bank()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        // A non-empty cheque number makes ReceiptForm use the Cheque mode, and the receipt is
        // posted at once.
        var bounced = IdFrom(await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "C1" + _tag, pdc: false)));
        await PostAsync(client, "/Receipt/Bounce", new() { ["Id"] = $"{bounced}", ["Reason"] = "Insufficient funds" }, $"/Receipt/Details/{bounced}");
        var receipt = await ReceiptAsync(bounced);
        // A bounce marks both the receipt and its cheque Bounced, and the next line shows it also
        // cancels the posted voucher.
        Assert.Equal((ReceiptPaymentStatus.Bounced, ChequeStatus.Bounced), (receipt.Status, (await ChequeAsync(receipt.ChequeId)).Status));
        Assert.Equal(VoucherStatus.Cancelled, await DbAsync(db => db.Vouchers.Where(v => v.Id == receipt.VoucherId).Select(v => v.Status).SingleAsync()));
        var pdc = IdFrom(await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "P1" + _tag, pdc: true)));
        receipt = await ReceiptAsync(pdc);
        // A post-dated receipt debits the company's PDC receivable ledger instead of the bank. The
        // cheque then stays Received until it is cleared.
        Assert.Contains(((await LedgersAsync(s.CompanyId)).PdcReceivableLedgerId!.Value, BalanceType.Debit, 300m), await EntriesAsync(receipt.VoucherId!.Value));
        Assert.Equal(ChequeStatus.Received, (await ChequeAsync(receipt.ChequeId)).Status);
        // Clearing books a second voucher, referenced as the cheque's ClearingVoucherId, that
        // debits the bank ledger chosen here.
        await PostAsync(client, "/Receipt/ClearPdc", new() { ["Id"] = $"{pdc}", ["ChequeId"] = $"{receipt.ChequeId}", ["ClearLedgerId"] = $"{s.Bank}" }, $"/Receipt/Details/{pdc}");
        var cheque = await ChequeAsync(receipt.ChequeId);
        Assert.Equal(ChequeStatus.Cleared, cheque.Status);
        Assert.Contains((s.Bank, BalanceType.Debit, 300m), await EntriesAsync(cheque.ClearingVoucherId!.Value));
        await PostAsync(client, "/Receipt/Bounce", new() { ["Id"] = $"{pdc}", ["Reason"] = "Returned unpaid" }, $"/Receipt/Details/{pdc}");
        // Bouncing after clearing cancels both the original voucher and the clearing voucher. Both
        // expected values are Cancelled, so the array comparison does not depend on row order.
        Assert.Equal([VoucherStatus.Cancelled, VoucherStatus.Cancelled], await DbAsync(db => db.Vouchers.Where(v => v.Id == receipt.VoucherId || v.Id == cheque.ClearingVoucherId).Select(v => v.Status).ToArrayAsync()));
    }

    [Fact]
    public async Task A_payment_posted_with_a_tds_section_deducts_tds_and_cancelling_it_reopens_the_bill()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        // Rate 2 with threshold 100 means a 1000 payment is above the threshold and has TDS
        // deducted.
        var section = await DbAsync(sp => sp.GetRequiredService<IStatutoryService>().CreateTdsSectionAsync(s.CompanyId, new CreateTdsSectionRequest
        {
            SectionCode = "194C" + _tag, NatureOfPayment = "Contractors", Rate = 2m, ThresholdAmount = 100m, EffectiveFrom = new DateOnly(2025, 4, 1),
        }));
        var before = await OutstandingAsync(s.Bill, sales: false);
        var page = $"/Payment/Create?supplierId={s.Supplier}";
        // The whole 1000 is allocated to the first bill.
        var form = await GridAsync(client, page, s.Bill, "1000");
        form["SupplierLedgerId"] = $"{s.Supplier}"; form["PaymentDate"] = "2025-11-10"; form["Amount"] = "1000"; form["PaymentModeId"] = $"{s.NeftMode}";
        form["PaymentLedgerId"] = $"{s.Bank}"; form["PostImmediately"] = "false";
        var id = IdFrom(await PostAsync(client, "/Payment/Create", form, page));
        // The details page of the draft lists the new section as a select option, matched by its
        // id.
        Assert.Contains($"<option value=\"{section}\">", await client.GetStringAsync($"/Payment/Details/{id}"));

        // The TDS section is chosen at posting time, not when the payment is created.
        await PostAsync(client, "/Payment/Post", new() { ["Id"] = $"{id}", ["TdsSectionId"] = $"{section}" }, $"/Payment/Details/{id}");
        var payment = await DbAsync(db => db.Payments.AsNoTracking().SingleAsync(p => p.Id == id));
        Assert.Equal(ReceiptPaymentStatus.Posted, payment.Status);
        var tds = await DbAsync(db => db.TdsDeductions.AsNoTracking().SingleAsync(d => d.PaymentId == id));
        // 2% of the 1000 taxable base gives 20.
        Assert.Equal((20m, 1000m, section), (tds.TdsAmount, tds.TaxableBase, tds.SectionId));
        var entries = await EntriesAsync(payment.VoucherId!.Value);
        Assert.Contains((s.Supplier, BalanceType.Debit, 1000m), entries);
        Assert.Contains(((await LedgersAsync(s.CompanyId)).TdsPayableLedgerId!.Value, BalanceType.Credit, 20m), entries);
        // The bank is credited 1000 − 20 = 980. The supplier is still debited the full 1000, so
        // the bill's outstanding falls by 1000, as checked next.
        Assert.Contains((s.Bank, BalanceType.Credit, 980m), entries);
        Assert.Equal(before - 1000m, await OutstandingAsync(s.Bill, sales: false));

        await PostAsync(client, "/Payment/Cancel", new() { ["Id"] = $"{id}", ["Reason"] = "Wrong supplier" }, $"/Payment/Details/{id}");
        Assert.Equal(ReceiptPaymentStatus.Cancelled, await DbAsync(db => db.Payments.Where(p => p.Id == id).Select(p => p.Status).SingleAsync()));
        // Cancelling reverses the allocation, and the bill's outstanding returns to its value
        // before the payment.
        Assert.Equal(before, await OutstandingAsync(s.Bill, sales: false));
    }

    [Fact]
    public async Task A_payment_cheque_bounces_and_a_post_dated_payment_cheque_clears_out_of_the_bank()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        var bounced = IdFrom(await PostAsync(client, "/Payment/Create", PaymentForm(s, "C2" + _tag, pdc: false)));
        await PostAsync(client, "/Payment/Bounce", new() { ["Id"] = $"{bounced}", ["Reason"] = "Stopped" }, $"/Payment/Details/{bounced}");
        var payment = await DbAsync(db => db.Payments.AsNoTracking().SingleAsync(p => p.Id == bounced));
        // An issued cheque bounces the same way as a received one: the payment and its cheque are
        // both Bounced.
        Assert.Equal((ReceiptPaymentStatus.Bounced, ChequeStatus.Bounced), (payment.Status, (await ChequeAsync(payment.ChequeId)).Status));
        var pdc = IdFrom(await PostAsync(client, "/Payment/Create", PaymentForm(s, "P2" + _tag, pdc: true)));
        payment = await DbAsync(db => db.Payments.AsNoTracking().SingleAsync(p => p.Id == pdc));
        // A post-dated payment credits the PDC payable ledger with the 700 instead of the bank.
        Assert.Contains(((await LedgersAsync(s.CompanyId)).PdcPayableLedgerId!.Value, BalanceType.Credit, 700m), await EntriesAsync(payment.VoucherId!.Value));
        await PostAsync(client, "/Payment/ClearPdc", new() { ["Id"] = $"{pdc}", ["ChequeId"] = $"{payment.ChequeId}", ["ClearLedgerId"] = $"{s.Bank}" }, $"/Payment/Details/{pdc}");
        var cheque = await ChequeAsync(payment.ChequeId);
        Assert.Equal(ChequeStatus.Cleared, cheque.Status);
        // Clearing books a voucher that credits the bank the 700.
        Assert.Contains((s.Bank, BalanceType.Credit, 700m), await EntriesAsync(cheque.ClearingVoucherId!.Value));
        // Here the cleared payment is cancelled rather than bounced, and both its vouchers still
        // end up Cancelled.
        await PostAsync(client, "/Payment/Cancel", new() { ["Id"] = $"{pdc}", ["Reason"] = "Paid twice" }, $"/Payment/Details/{pdc}");
        Assert.Equal([VoucherStatus.Cancelled, VoucherStatus.Cancelled], await DbAsync(db => db.Vouchers.Where(v => v.Id == payment.VoucherId || v.Id == cheque.ClearingVoucherId).Select(v => v.Status).ToArrayAsync()));
    }

    [Fact]
    public async Task Configuring_a_cheque_layout_stores_every_position_for_the_bank()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        var page = $"/ChequePrintConfig/Configure?bankLedgerId={s.Bank}";
        // Before any save, the configure page shows the empty-layout text.
        Assert.Contains("No layout saved yet", await client.GetStringAsync(page));
        var fields = new Dictionary<string, string> { ["BankLedgerId"] = $"{s.Bank}" };
        string[] names = ["DateX", "DateY", "PayeeX", "PayeeY", "AmountWordsX", "AmountWordsY", "AmountWordsLine2Y", "AmountFiguresX", "AmountFiguresY", "AcPayeeX", "AcPayeeY", "ChequeWidthMm", "ChequeHeightMm"];
        // Field i gets 10 + i plus a half, so the 13 fields hold 10.5 through 22.5 in the order of
        // names.
        for (var i = 0; i < names.Length; i++) fields[names[i]] = $"{10 + i}.5";
        await PostAsync(client, "/ChequePrintConfig/Configure", fields, page);

        var config = await DbAsync(sp => sp.GetRequiredService<IChequePrintService>().GetConfigAsync(s.Bank));
        // Record equality compares every position. The constructor order has to match the names
        // array for the 10.5…22.5 sequence to line up.
        Assert.Equal(new ChequePrintConfigDto(s.Bank, 10.5m, 11.5m, 12.5m, 13.5m, 14.5m, 15.5m, 16.5m, 17.5m, 18.5m, 19.5m, 20.5m, 21.5m, 22.5m), config);
        Assert.Contains("Print sample", await client.GetStringAsync(page));
    }

    [Fact]
    public async Task A_payment_cheque_and_the_sample_print_the_payee_and_the_amount_in_words()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        // The sample redirects while the bank has no saved layout.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync($"/ChequePrintConfig/Sample?bankLedgerId={s.Bank}")).StatusCode);
        await DbAsync(async sp =>
        {
            await sp.GetRequiredService<IChequePrintService>().UpsertConfigAsync(s.Bank, new UpsertChequePrintConfigRequest
            {
                DateX = 150, DateY = 12, PayeeX = 22, PayeeY = 32, AmountWordsX = 22, AmountWordsY = 44, AmountWordsLine2Y = 50,
                AmountFiguresX = 165, AmountFiguresY = 44, AcPayeeX = 22, AcPayeeY = 18, ChequeWidthMm = 203, ChequeHeightMm = 92,
            });
            // The return value only gives the lambda the Task<T> shape that DbAsync needs.
            return true;
        });
        var form = PaymentForm(s, "Q" + _tag, pdc: false);
        // 125000.50 is used to check Indian grouping in words ("One Lakh Twenty Five Thousand"),
        // paise in words, and comma-grouped figures ending "/-".
        form["Amount"] = "125000.50";
        var id = IdFrom(await PostAsync(client, "/Payment/Create", form));

        var cheque = await client.GetStringAsync($"/Payment/Cheque/{id}");
        // The payee printed is the supplier's name, which carries the tag.
        Assert.Contains("Supplier " + _tag, cheque);
        Assert.Contains("Rupees One Lakh Twenty Five Thousand and Fifty Paise Only", cheque);
        Assert.Contains("125,000.50/-", cheque);
        var sample = await client.GetStringAsync($"/ChequePrintConfig/Sample?bankLedgerId={s.Bank}");
        // The sample uses a fixed payee, and an amount whose words are checked on the next line.
        Assert.Contains("SAMPLE PAYEE NAME", sample);
        Assert.Contains("Rupees Twelve Thousand Three Hundred Forty Five Only", sample);
    }

    [Fact]
    public async Task The_cheque_registers_filter_by_direction_status_and_post_dated()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        // RN is a received cheque posted at once and not post-dated. The Deposited filter below is
        // expected to list it.
        await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "RN" + _tag, pdc: false));
        await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "RP" + _tag, pdc: true));
        await PostAsync(client, "/Payment/Create", PaymentForm(s, "IP" + _tag, pdc: true));

        // Each code is matched with the tag appended, so cheques from other tests in the shared
        // database do not affect the result.
        void Shows(string page, string[] shown, string[] hidden)
        {
            Assert.All(shown, c => Assert.Contains(c + _tag, page));
            Assert.All(hidden, c => Assert.DoesNotContain(c + _tag, page));
        }
        // Direction Received together with pdcOnly leaves only the post-dated receipt RP.
        Shows(await client.GetStringAsync("/ChequeRegister?direction=Received&pdcOnly=true"), ["RP"], ["RN", "IP"]);
        Shows(await client.GetStringAsync("/ChequeRegister?status=Deposited"), ["RN"], ["RP", "IP"]);
        // The reconciliation module's register filters the same way. Here the issued post-dated
        // payment IP shows status Issued.
        Shows(await client.GetStringAsync("/BankReconciliation/ChequeRegister?direction=Issued&status=Issued"), ["IP"], ["RN", "RP"]);
        // The PDC register lists post-dated cheques in both directions, not the ordinary cheque
        // RN.
        Shows(await client.GetStringAsync("/BankReconciliation/PdcRegister"), ["RP", "IP"], ["RN"]);
    }

    [Fact]
    public async Task An_imported_statement_is_reconciled_line_by_line_and_a_bank_charge_is_booked()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        // An empty cheque number gives an NEFT receipt of 300 and an NEFT payment of 700, both on
        // this test's bank ledger.
        var receipt = IdFrom(await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "", pdc: false)));
        var payment = IdFrom(await PostAsync(client, "/Payment/Create", PaymentForm(s, "", pdc: false)));
        // Five rows: R (300 in, matching the receipt), P (700 out, matching the payment), S (a
        // 17.70 charge), I (5 interest) and D (a second 300 deposit). The quoted "1,300.00" checks
        // that a comma inside quotes stays in one field.
        var csv = $"Txn Date,Narration,Ref,Withdrawal,Deposit,Closing\n10/11/2025,NEFT IN {_tag},R{_tag},,300.00,\"1,300.00\"\n11/11/2025,CHQ OUT {_tag},P{_tag},700.00,,600.00\n"
                  + $"12/11/2025,SMS CHARGES {_tag},S{_tag},17.70,,582.30\n13/11/2025,INTEREST {_tag},I{_tag},,5.00,587.30\n11/11/2025,NEFT IN {_tag},D{_tag},,300.00,887.30\n";
        var fields = new Dictionary<string, string>
        {
            ["BankLedgerId"] = $"{s.Bank}", ["CsvText"] = csv, ["Mapping.DateCol"] = "Txn Date", ["Mapping.DescriptionCol"] = "Narration", ["Mapping.ReferenceCol"] = "Ref",
            ["Mapping.DebitCol"] = "Withdrawal", ["Mapping.CreditCol"] = "Deposit", ["Mapping.BalanceCol"] = "Closing",
        };
        // Preview only parses and shows rows, nothing is stored. A copy of fields is passed so the
        // token PostFormAsync writes stays out of the dictionary reused for the commit.
        var preview = await (await AppFactory.PostFormAsync(client, "/BankReconciliation/Preview", new(fields), "/BankReconciliation/Import")).Content.ReadAsStringAsync();
        Assert.Contains("SMS CHARGES " + _tag, preview);
        Assert.Contains("Import 5 row(s)", preview);
        (fields["SaveMapping"], fields["MappingName"]) = ("true", "Bank " + _tag);
        var commit = await PostAsync(client, "/BankReconciliation/Commit", fields, "/BankReconciliation/Import");
        // The import count is shown on the page the commit redirects to.
        Assert.Contains("Imported 5 row(s)", await client.GetStringAsync(commit.Headers.Location!.OriginalString));
        var rec = (IServiceProvider sp) => sp.GetRequiredService<IBankReconciliationService>();
        Assert.Contains(await DbAsync(sp => rec(sp).ListImportMappingsAsync(s.CompanyId)), m => m.Name == "Bank " + _tag && m.DateCol == "Txn Date" && m.BankLedgerId == s.Bank);
        // Finds a statement line by its reference. Single throws if zero or several lines carry
        // that reference.
        Task<BankStatementLineDto> Line(string prefix) => DbAsync(async sp => (await rec(sp).ListStatementLinesAsync(s.CompanyId, s.Bank)).Single(l => l.Reference == prefix + _tag));
        // The reconcile page checked next shows a statement that strips tags and collapses
        // whitespace before the text is compared.
        var reconcile = $"/BankReconciliation/Reconcile?bankLedgerId={s.Bank}";
        // Nothing matched yet: the books' -400.00 less the 300.00 deposit plus the 700.00 payment is what the bank shows.
        Assert.Contains("books -400.00 Less: deposits not yet credited by the bank 300.00 Add: payments not yet debited by the bank 700.00 Expected balance as per bank 0.00",
            Regex.Replace(Regex.Replace(await client.GetStringAsync(reconcile), "<[^>]+>", " "), @"\s+", " "));
        Dictionary<string, string> LineForm(BankStatementLineDto l) => new() { ["LineId"] = $"{l.Id}", ["BankLedgerId"] = $"{s.Bank}" };

        // Run twice: the second deposit of 300.00 is suggested against no voucher, as the receipt's is taken.
        for (var run = 0; run < 2; run++)
            await PostAsync(client, "/BankReconciliation/AutoMatch", new() { ["bankLedgerId"] = $"{s.Bank}" }, reconcile);
        // After two AutoMatch runs, D is still unmatched with no voucher, because the receipt's
        // voucher is already suggested for R.
        var second = await Line("D");
        Assert.Equal(("unmatched", (long?)null), (second.Status, second.MatchedVoucherId));
        var receiptVoucher = (await ReceiptAsync(receipt)).VoucherId;
        var paymentVoucher = await DbAsync(db => db.Payments.Where(p => p.Id == payment).Select(p => p.VoucherId).SingleAsync());
        var deposit = await Line("R");
        // R's amount and direction match the receipt voucher, so AutoMatch suggests it with high
        // confidence. Confirm then turns the suggestion into a match.
        Assert.Equal(("suggested", "high", receiptVoucher), (deposit.Status, deposit.MatchConfidence, deposit.MatchedVoucherId));
        await PostAsync(client, "/BankReconciliation/Confirm", LineForm(deposit), reconcile);
        deposit = await Line("R");
        Assert.Equal(("matched", receiptVoucher), (deposit.Status, deposit.MatchedVoucherId));
        var withdrawal = await Line("P");
        // Unmatch clears any link on P and leaves it "unlinked". ManualMatch then ties it to the
        // payment voucher chosen by the user.
        await PostAsync(client, "/BankReconciliation/Unmatch", LineForm(withdrawal), reconcile);
        withdrawal = await Line("P");
        Assert.Equal(("unlinked", (long?)null), (withdrawal.Status, withdrawal.MatchedVoucherId));
        await PostAsync(client, "/BankReconciliation/ManualMatch", new(LineForm(withdrawal)) { ["VoucherId"] = $"{paymentVoucher}" }, reconcile);
        withdrawal = await Line("P");
        Assert.Equal(("manuallymatched", paymentVoucher), (withdrawal.Status, withdrawal.MatchedVoucherId));
        // The interest line is excluded from reconciliation, not matched.
        await PostAsync(client, "/BankReconciliation/Exclude", LineForm(await Line("I")), reconcile);
        Assert.Equal("excluded", (await Line("I")).Status);
        // BankCharge books a new voucher for the line's amount and matches the line to it: bank
        // charges debited 17.70, bank credited 17.70.
        await PostAsync(client, "/BankReconciliation/BankCharge", LineForm(await Line("S")), reconcile);
        var charge = await Line("S");
        Assert.Equal("matched", charge.Status);
        var chargeEntries = await EntriesAsync(charge.MatchedVoucherId!.Value);
        Assert.Contains(((await LedgersAsync(s.CompanyId)).BankChargesLedgerId!.Value, BalanceType.Debit, 17.70m), chargeEntries);
        Assert.Contains((s.Bank, BalanceType.Credit, 17.70m), chargeEntries);
        // The charge line still appears on the reconcile page after it is matched.
        Assert.Contains("SMS CHARGES " + _tag, await client.GetStringAsync(reconcile));
    }

    [Fact]
    public async Task Over_allocation_a_bounce_without_a_cheque_and_a_reimported_statement_are_refused()
    {
        var s = await ArrangeAsync();
        var client = await ClientAsync(s);
        var outstanding = await OutstandingAsync(s.Invoice, sales: true);
        var form = ReceiptForm(s, "", pdc: false);
        // Amount and the allocation both exceed the invoice's outstanding by 100, so the
        // allocation is what gets refused.
        form["Amount"] = form["Allocations[0].Amount"] = $"{outstanding + 100m}";
        // PostAsync is avoided because a refusal re-renders the form with 200 instead of
        // redirecting.
        var refused = await AppFactory.PostFormAsync(client, "/Receipt/Create", form);
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        // The decoded page shows the outstanding formatted to two decimals. Decoding covers the
        // rupee sign being HTML-encoded.
        Assert.Contains($"only ₹{outstanding:N2} is outstanding on it", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));
        // No receipt was stored for the customer. This can be checked directly because the
        // customer was created only for this test.
        Assert.False(await DbAsync(db => db.Receipts.AnyAsync(r => r.CustomerLedgerId == s.Customer)));
        Assert.Equal(outstanding, await OutstandingAsync(s.Invoice, sales: true));
        // An NEFT receipt has no cheque, so bouncing it must fail.
        var noCheque = IdFrom(await PostAsync(client, "/Receipt/Create", ReceiptForm(s, "", pdc: false)));
        var bounce = await PostAsync(client, "/Receipt/Bounce", new() { ["Id"] = $"{noCheque}", ["Reason"] = "x" }, $"/Receipt/Details/{noCheque}");
        // The refusal is still a redirect, and the error appears on the details page. The receipt
        // stays Posted.
        Assert.Contains("This receipt has no associated cheque.", await client.GetStringAsync(bounce.Headers.Location!.OriginalString));
        Assert.Equal(ReceiptPaymentStatus.Posted, (await ReceiptAsync(noCheque)).Status);
        var csv = $"Date,Description,Reference,Debit,Credit,Balance\n01/12/2025,FEE {_tag},F{_tag},10.00,,990.00\n02/12/2025,FEE2 {_tag},G{_tag},5.00,,985.00\n";
        var fields = new Dictionary<string, string> { ["BankLedgerId"] = $"{s.Bank}", ["CsvText"] = csv };
        // The first commit imports both rows. A copy is passed so the second commit starts from
        // the same fields.
        await PostAsync(client, "/BankReconciliation/Commit", new(fields), "/BankReconciliation/Import");
        var again = await PostAsync(client, "/BankReconciliation/Commit", fields, "/BankReconciliation/Import");
        // Importing the same two rows again adds none and reports both as duplicates. The line
        // count stays at two on this bank ledger.
        Assert.Contains("Imported 0 row(s) (2 duplicate(s) skipped)", await client.GetStringAsync(again.Headers.Location!.OriginalString));
        Assert.Equal(2, await DbAsync(db => db.BankStatementLines.CountAsync(l => l.BankLedgerId == s.Bank)));
    }

    /// <summary>
    /// An empty cheque picks NEFT and sends no cheque date. Any other value picks Cheque with a
    /// cheque date after the receipt date. The whole 300 goes to the first invoice, and the receipt
    /// is posted at once.
    /// </summary>
    private Dictionary<string, string> ReceiptForm(Setup s, string cheque, bool pdc) => new()
    {
        ["CustomerLedgerId"] = $"{s.Customer}", ["ReceiptDate"] = "2025-11-10", ["Amount"] = "300", ["PaymentModeId"] = $"{(cheque == "" ? s.NeftMode : s.ChequeMode)}",
        ["PaymentLedgerId"] = $"{s.Bank}", ["ChequeNumber"] = cheque, ["ChequeDate"] = cheque == "" ? "" : "2025-11-20", ["ChequeBankName"] = "SBI",
        ["IsPdc"] = pdc ? "true" : "false", ["PostImmediately"] = "true", ["Allocations[0].InvoiceId"] = $"{s.Invoice}", ["Allocations[0].Amount"] = "300",
    };

    /// <summary>
    /// Same rules as ReceiptForm, for a 700 payment allocated in full to the first bill.
    /// </summary>
    private Dictionary<string, string> PaymentForm(Setup s, string cheque, bool pdc) => new()
    {
        ["SupplierLedgerId"] = $"{s.Supplier}", ["PaymentDate"] = "2025-11-11", ["Amount"] = "700", ["PaymentModeId"] = $"{(cheque == "" ? s.NeftMode : s.ChequeMode)}",
        ["PaymentLedgerId"] = $"{s.Bank}", ["ChequeNumber"] = cheque, ["ChequeDate"] = cheque == "" ? "" : "2025-11-25", ["ChequeBankName"] = "HDFC",
        ["IsPdc"] = pdc ? "true" : "false", ["PostImmediately"] = "true", ["Allocations[0].InvoiceId"] = $"{s.Bill}", ["Allocations[0].Amount"] = "700",
    };

    /// <summary>The allocation grid of a create page as a browser sends it: every row, the amount typed only on the row of <paramref name="documentId"/>.</summary>
    private static async Task<Dictionary<string, string>> GridAsync(HttpClient client, string page, long documentId, string amount)
    {
        // Collects name/value pairs of the Allocations[n] inputs. The name must come before the
        // value inside the tag, and ToDictionary throws if a name repeats.
        var fields = Regex.Matches(await client.GetStringAsync(page), "name=\"(Allocations\\[\\d+\\]\\.\\w+)\"[^>]*?value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // More than one row proves the grid lists both open documents, so the amount has to land
        // on the right one.
        Assert.True(fields.Count(f => f.Key.EndsWith(".InvoiceId")) > 1, page);
        // The row index comes from the InvoiceId key. For example, "Allocations[1].InvoiceId"
        // becomes "Allocations[1].Amount". Payment grids use InvoiceId for bills too.
        fields[fields.Single(f => f.Key.EndsWith(".InvoiceId") && f.Value == $"{documentId}").Key.Replace("InvoiceId", "Amount")] = amount;
        return fields;
    }

    /// <summary>Posts the form read from <paramref name="formPage"/> (the create page by default) and expects the redirect that follows a handled post.</summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        var response = await AppFactory.PostFormAsync(client, url, fields, formPage);
        // On failure, the message shows the URL, status and body, so a re-rendered form with
        // validation errors is visible.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, $"{url}: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
    }

    /// <summary>
    /// Takes the last path segment of the redirect. For example, "/Receipt/Details/42" gives 42. It
    /// throws if there is no Location or the segment is not a number.
    /// </summary>
    private static long IdFrom(HttpResponseMessage response) => long.Parse(response.Headers.Location!.OriginalString.Split('/').Last());

    /// <summary>Signs in and selects the demo company and its 2025-26 year, as the company and year switchers do.</summary>
    private async Task<HttpClient> ClientAsync(Setup s)
    {
        // The client does not follow redirects, so each PostAsync can check the redirect itself.
        var client = await factory.SignInAsync();
        // The company is switched first, then the year that belongs to it. Both forms take their
        // token from the receipt create page.
        await PostAsync(client, "/Company/Switch", new() { ["companyId"] = $"{s.CompanyId}" }, "/Receipt/Create");
        await PostAsync(client, "/FinancialYear/Switch", new() { ["financialYearId"] = $"{s.FyId}" }, "/Receipt/Create");
        return client;
    }

    /// <summary>
    /// Each call opens and disposes its own scope, so the lambda must fully materialise its result.
    /// Every read sees the database afresh, not a cached context.
    /// </summary>
    private async Task<T> DbAsync<T>(Func<IServiceProvider, Task<T>> read) { await using var scope = factory.Scope(); return await read(scope.ServiceProvider); }
    private Task<T> DbAsync<T>(Func<FinanceDbContext, Task<T>> read) => DbAsync(sp => read(sp.GetRequiredService<FinanceDbContext>()));

    /// <summary>
    /// The ! assumes the service finds the document. Sales reads the invoice outstanding, purchases
    /// the bill outstanding.
    /// </summary>
    private Task<decimal> OutstandingAsync(long id, bool sales) => DbAsync(async sp => sales
        ? (await sp.GetRequiredService<IOutstandingService>().GetInvoiceOutstandingAsync(id))!.Outstanding
        : (await sp.GetRequiredService<IOutstandingService>().GetPurchaseInvoiceOutstandingAsync(id))!.Outstanding);
    private Task<Domain.Entities.Receipt> ReceiptAsync(long id) => DbAsync(db => db.Receipts.AsNoTracking().SingleAsync(r => r.Id == id));
    /// <summary>
    /// The id is nullable because Receipt.ChequeId and Payment.ChequeId are passed straight in.
    /// SingleAsync throws when there is no such cheque.
    /// </summary>
    private Task<Domain.Entities.Cheque> ChequeAsync(long? id) => DbAsync(db => db.Cheques.AsNoTracking().SingleAsync(c => c.Id == id));
    private Task<CompanySettingsDto> LedgersAsync(long companyId) => DbAsync(sp => sp.GetRequiredService<ICompanySetupService>().GetCompanySettingsAsync(companyId));

    /// <summary>
    /// Entries become (ledger, side, amount) tuples, so Assert.Contains compares them by value.
    /// </summary>
    private async Task<List<(long, BalanceType, decimal)>> EntriesAsync(long voucherId) =>
        (await DbAsync(db => db.VoucherEntries.Where(e => e.VoucherId == voucherId).Select(e => new { e.LedgerId, e.EntryType, e.Amount }).ToListAsync()))
        .Select(e => (e.LedgerId, e.EntryType, e.Amount)).ToList();

    /// <summary>A bank ledger, a customer with two posted sales invoices and a supplier with two posted bills; unset company ledgers filled in.</summary>
    private async Task<Setup> ArrangeAsync()
    {
        await using var scope = factory.Scope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<FinanceDbContext>();
        var setup = sp.GetRequiredService<ICompanySetupService>();
        var masters = sp.GetRequiredService<IMasterDataService>();
        // The seeded demo company and its year are shared by all tests. Only the records created
        // below are per test.
        var company = await db.Companies.SingleAsync(c => c.Name == "Demo Company Pvt Ltd");
        var fy = await db.FinancialYears.SingleAsync(f => f.CompanyId == company.Id && f.Code == "2025-26");
        // The first system user is used as the acting user for every service call here.
        var userId = await db.Users.Where(u => u.IsSystem).Select(u => u.Id).FirstAsync();
        var groups = await db.AccountGroups.Where(g => g.CompanyId == company.Id).ToDictionaryAsync(g => g.Name, g => g.Id);
        // Keyed by ledger code, used to fall back on the seeded output GST and round-off ledgers.
        var ledgers = await db.Ledgers.Where(l => l.CompanyId == company.Id).ToDictionaryAsync(l => l.Code, l => l.Id);
        // Creates a ledger in the named group with the tag on its code and name, so repeated calls
        // across tests do not collide.
        Task<long> Ledger(string group, string code, LedgerType type = LedgerType.General) => setup.CreateLedgerAsync(company.Id, new CreateLedgerRequest
        {
            AccountGroupId = groups[group], Code = code + _tag, Name = code + " " + _tag, LedgerType = type,
        }, userId);

        // ??= fills only the settings the company lacks. A ledger created by an earlier test stays
        // in place and is reused.
        company.SalesLedgerId ??= await Ledger("Direct Income", "SALES");
        company.PurchaseLedgerId ??= await Ledger("Direct Expenses", "PURCHASE");
        company.CogsLedgerId ??= await Ledger("Direct Expenses", "COGS");
        company.InventoryLedgerId ??= await Ledger("Other Current Assets", "STOCK");
        company.InputCgstLedgerId ??= await Ledger("Duties & Taxes", "CGSTIN");
        company.InputSgstLedgerId ??= await Ledger("Duties & Taxes", "SGSTIN");
        company.InputIgstLedgerId ??= await Ledger("Duties & Taxes", "IGSTIN");
        (company.OutputCgstLedgerId, company.OutputSgstLedgerId) = (company.OutputCgstLedgerId ?? ledgers["CGST-OUT"], company.OutputSgstLedgerId ?? ledgers["SGST-OUT"]);
        (company.OutputIgstLedgerId, company.RoundOffLedgerId) = (company.OutputIgstLedgerId ?? ledgers["IGST-OUT"], company.RoundOffLedgerId ?? ledgers["ROUND-OFF"]);
        company.PdcReceivableLedgerId ??= await Ledger("Other Current Assets", "PDCREC");
        company.PdcPayableLedgerId ??= await Ledger("Other Current Liabilities", "PDCPAY");
        company.TdsPayableLedgerId ??= await Ledger("Duties & Taxes", "TDSPAY");
        company.BankChargesLedgerId ??= await Ledger("Indirect Expenses", "BANKCHG");
        // The company settings are saved before any document is posted, since posting needs these
        // ledgers.
        await db.SaveChangesAsync();
        // The bank ledger is always new, so its balance, matches and statement lines come from
        // this test alone.
        var bank = await Ledger("Bank Accounts", "BANK", LedgerType.Bank);

        var unit = await masters.CreateUnitAsync(company.Id, new CreateUnitRequest { Name = "Nos " + _tag, ShortName = "N" + _tag });
        var item = await masters.CreateItemAsync(company.Id, new CreateItemRequest { Code = "I" + _tag, Name = "Item " + _tag, UnitId = unit }, userId);
        var godown = await masters.CreateGodownAsync(company.Id, new CreateGodownRequest { Name = "Godown " + _tag, Code = "G" + _tag });
        var supplier = await masters.CreateSupplierAsync(company.Id, new CreatePartyRequest { Code = "S" + _tag, Name = "Supplier " + _tag, StateCode = "21" }, userId);
        var customer = await masters.CreateCustomerAsync(company.Id, new CreatePartyRequest { Code = "C" + _tag, Name = "Customer " + _tag, StateCode = "21" }, userId);

        var purchases = sp.GetRequiredService<IPurchaseInvoiceService>();
        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        var (bills, invoices) = (new List<long>(), new List<long>());
        // Each pass posts a bill bringing 20 units in at 100, then a sales invoice taking 10 out
        // at 150 five days later. Stock is therefore in the godown before each sale.
        for (var i = 1; i <= 2; i++)
        {
            var bill = await purchases.CreatePurchaseInvoiceAsync(new CreatePurchaseInvoiceRequest
            {
                CompanyId = company.Id, FinancialYearId = fy.Id, InvoiceDate = new DateOnly(2025, 10, i), SupplierLedgerId = supplier.LedgerId,
                SupplierInvoiceNumber = $"B{i}{_tag}", GodownId = godown, Lines = [new() { ItemId = item, Qty = 20m, Rate = 100m }],
            }, userId);
            // Posting makes the bill an open document with an outstanding that payments can
            // allocate to.
            await purchases.PostPurchaseInvoiceAsync(bill.Id, userId, new PostPurchaseInvoiceOptions());
            var invoice = await sales.CreateSalesInvoiceAsync(new CreateSalesInvoiceRequest
            {
                CompanyId = company.Id, FinancialYearId = fy.Id, InvoiceDate = new DateOnly(2025, 10, 5 + i), CustomerLedgerId = customer.LedgerId, GodownId = godown,
                Lines = [new() { ItemId = item, Qty = 10m, Rate = 150m }],
            }, userId);
            await sales.PostSalesInvoiceAsync(invoice.Id, userId, new PostSalesInvoiceOptions());
            (bills, invoices) = ([.. bills, bill.Id], [.. invoices, invoice.Id]);
        }

        // The modes are found by name, and First throws if either Cheque or NEFT is missing.
        var modes = await masters.ListPaymentModesAsync(company.Id);
        // Setup keeps only the first bill and invoice. The second ones exist so the allocation
        // grid shows more than one row.
        return new Setup(company.Id, fy.Id, bank, customer.LedgerId, invoices[0], supplier.LedgerId, bills[0],
            modes.First(m => m.Name == "Cheque").Id, modes.First(m => m.Name == "NEFT").Id);
    }
}
