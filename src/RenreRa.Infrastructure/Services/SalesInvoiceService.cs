/*
 * Manages sales invoices from draft to posted to cancelled, and serves read queries over them.
 * Creating checks the customer and items, prices the lines through GstCalculator, optionally
 * charges TCS, and saves a draft header and its item rows. Posting locks the draft row and builds
 * a SALES voucher that debits the customer against sales, output tax, TCS and round-off, plus COGS
 * against inventory when the issued stock has a cost. It then consumes stock through the valuation
 * service, optionally posts a RECEIPT voucher, and records stock-issue movements before marking
 * the invoice posted. Cancelling cancels the vouchers, reverses the consumption, moves stock back
 * in and removes the TCS register entry; all three writing methods begin, commit or roll back a
 * transaction only when none was already open on the context.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Sales Invoice lifecycle:
///
///   CreateSalesInvoiceAsync → draft invoice (stock and ledgers not touched)
///   PostSalesInvoiceAsync   → posts `SALES` + optional `RECEIPT` voucher,
///                             consumes stock and records the stock issue
///   CancelSalesInvoiceAsync → cancels the vouchers, reverses the stock consumption
///                             and moves stock back in
///
/// Each operation runs inside a single transaction, or joins the caller's transaction
/// when one is already open, so voucher, stock, and invoice-state updates all commit
/// together — or not at all.
/// </summary>
public sealed class SalesInvoiceService : ISalesInvoiceService
{
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _vouchers;
    private readonly IStockService _stock;
    private readonly IValuationService _valuation;
    private readonly IOutstandingService _outstanding;
    private readonly IStatutoryService _statutory;
    private readonly IAuditService _audit;

    /// <summary>
    /// Takes the database context plus the voucher, stock, valuation, outstanding, statutory and
    /// audit services. Every write path below goes through these collaborators, and each writing
    /// method decides transaction ownership by reading this context's CurrentTransaction.
    /// </summary>
    public SalesInvoiceService(
        FinanceDbContext dbContext,
        IVoucherService vouchers,
        IStockService stock,
        IValuationService valuation,
        IOutstandingService outstanding,
        IStatutoryService statutory,
        IAuditService audit)
    {
        _db = dbContext;
        _vouchers = vouchers;
        _stock = stock;
        _valuation = valuation;
        _outstanding = outstanding;
        _statutory = statutory;
        _audit = audit;
    }

    /// <summary>
    /// Builds a draft invoice and its item rows without touching vouchers or stock. The steps run
    /// in this order: idempotency lookup, company/year check, customer resolution, line loading and
    /// pricing, due date, TCS, header save, then item save. Any exception rolls back an owned
    /// transaction and is rethrown unchanged, so a failed create leaves no header or items behind.
    /// </summary>
    public async Task<CreateSalesInvoiceResult> CreateSalesInvoiceAsync(
        CreateSalesInvoiceRequest request,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // An already-open transaction is joined and left untouched; only a transaction
        // begun here is committed or rolled back here.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        // `using var` disposes an owned transaction when the method exits. When a caller's
        // transaction is joined, the variable is null and nothing is disposed.
        using var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // ---- Idempotency: scoped to this company to prevent cross-company key reuse ----
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                // A repeat request with the same key in the same company returns the earlier
                // invoice's id with AlreadyExisted set. The request body is not compared, so a
                // reused key with different lines still returns the first invoice. A null or empty
                // key skips this lookup and always creates a new draft.
                var existingId = await _db.SalesInvoices
                    .Where(i => i.CompanyId == request.CompanyId && i.IdempotencyKey == request.IdempotencyKey)
                    .Select(i => (long?)i.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId is not null)
                {
                    // Nothing has been written yet at this point; the commit only closes the owned
                    // transaction before the early return.
                    if (ownsTransaction)
                        await transaction!.CommitAsync(cancellationToken);
                    return new CreateSalesInvoiceResult(existingId.Value, AlreadyExisted: true);
                }
            }

            // Runs before any ledger or item lookups, so a closed company or financial year is
            // rejected before anything else is checked.
            await _vouchers.AssertCompanyAndFyOpenAsync(
                request.CompanyId, request.FinancialYearId, cancellationToken);

            // The customer is chosen in this order: the request's ledger, then the company's
            // default customer ledger. If neither yields an id, including when the company row is
            // absent, NO_DEFAULT_CUSTOMER is thrown.
            var customerLedgerId = request.CustomerLedgerId
                ?? await _db.Companies
                    .Where(c => c.Id == request.CompanyId)
                    .Select(c => c.DefaultCustomerLedgerId)
                    .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException(
                    "NO_DEFAULT_CUSTOMER",
                    "No customer was selected, and no Walk-in/default customer is configured for "
                    + "this company. Set one under Customers.");

            // FirstAsync throws if the company row does not exist. Its StateCode feeds the
            // intrastate versus interstate tax split below.
            var company = await _db.Companies.FirstAsync(c => c.Id == request.CompanyId, cancellationToken);

            // The ledger must belong to the invoice's company, so a ledger id from another company
            // is reported as not found rather than used.
            var customer = await _db.Ledgers.FirstOrDefaultAsync(
                l => l.Id == customerLedgerId && l.CompanyId == request.CompanyId,
                cancellationToken)
                ?? throw new AccountingException("INVALID_LEDGER", "Customer ledger not found for this company.");

            // A disabled customer is rejected even when it came from the company default rather
            // than from the request.
            if (!customer.IsActive)
                throw new AccountingException("INVALID_LEDGER", "This customer is disabled.");

            // Throws on an empty line list, a non-positive quantity, a negative rate, or an item
            // that is foreign or disabled. The returned list keeps the request's line order.
            var lines = await LoadAndPriceLinesAsync(request.CompanyId, request.Lines, cancellationToken);

            // Comparing the two state codes decides whether the invoice is taxed as interstate or
            // intrastate, and the result's Interstate flag is reused for the place of supply.
            // Totals are computed once here and stored on the draft, so posting later reads these
            // stored figures instead of recomputing them.
            var totals = GstCalculator.ComputeInvoiceTotals(
                [.. lines.Select(l => new GstLineInput(l.ItemId, l.Qty, l.Rate, l.DiscountAmount, l.GstRate))],
                companyStateCode: company.StateCode,
                customerStateCode: customer.StateCode);

            // ---- Resolve due date ----
            var dueDate = await ResolveDueDateAsync(
                request.CompanyId, request.InvoiceDate, request.PaymentTermId, request.DueDate,
                cancellationToken);

            // ---- TCS (Tax Collected at Source): single upfront chargeability decision ----
            decimal tcsAmount = 0m;
            // TCS is decided once, at draft time, on the taxable total. If a category is requested
            // but the statutory service judges it not applicable, the whole create fails with that
            // reason instead of saving zero TCS. With no category, TcsAmount stays 0.
            if (request.TcsCategoryId is not null)
            {
                var tcsResult = await _statutory.CalculateTcsAsync(
                    request.CompanyId, request.FinancialYearId, request.TcsCategoryId.Value,
                    customerLedgerId, totals.TaxableTotal, request.InvoiceDate,
                    cancellationToken);
                if (!tcsResult.Applicable)
                    throw new AccountingException("TCS_NOT_APPLICABLE", tcsResult.Reason);
                tcsAmount = tcsResult.TcsAmount;
            }

            // ---- Save Draft ----
            var invoice = new SalesInvoice
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                BranchId = request.BranchId,
                InvoiceDate = request.InvoiceDate,
                CustomerLedgerId = customerLedgerId,
                CustomerGstin = customer.Gstin,
                PlaceOfSupplyStateCode = totals.Interstate ? customer.StateCode : company.StateCode,
                PaymentTermId = request.PaymentTermId,
                DueDate = dueDate,
                GodownId = request.GodownId,
                Status = VoucherStatus.Draft,
                Subtotal = totals.Subtotal,
                DiscountTotal = totals.DiscountTotal,
                TaxableTotal = totals.TaxableTotal,
                CgstTotal = totals.CgstTotal,
                SgstTotal = totals.SgstTotal,
                IgstTotal = totals.IgstTotal,
                RoundOff = totals.RoundOff,
                GrandTotal = totals.GrandTotal,
                TcsAmount = tcsAmount,
                TcsCategoryId = request.TcsCategoryId,
                Narration = request.Narration,
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow
            };

            // The first save inserts the header so the database-generated invoice.Id is filled in
            // before the item rows use it as their InvoiceId.
            _db.SalesInvoices.Add(invoice);
            await _db.SaveChangesAsync(cancellationToken);

            // Each computed item is paired with the priced line at the same index, so this loop
            // depends on the calculator returning items in input order. Example: three request
            // lines become LineNo 1, 2 and 3. HSN/SAC and unit come from the item master;
            // quantity, rate and tax figures come from the calculator.
            for (var i = 0; i < totals.Items.Count; i++)
            {
                var priced = lines[i];
                var calc = totals.Items[i];
                _db.SalesInvoiceItems.Add(new SalesInvoiceItem
                {
                    InvoiceId = invoice.Id,
                    LineNo = i + 1,
                    ItemId = calc.ItemId,
                    HsnSac = priced.HsnSac,
                    Qty = calc.Qty,
                    UnitId = priced.UnitId,
                    Rate = calc.Rate,
                    DiscountAmount = calc.DiscountAmount,
                    TaxableValue = calc.TaxableValue,
                    GstRateId = calc.GstRateId,
                    CgstRate = calc.CgstRate,
                    SgstRate = calc.SgstRate,
                    IgstRate = calc.IgstRate,
                    CgstAmount = calc.CgstAmount,
                    SgstAmount = calc.SgstAmount,
                    IgstAmount = calc.IgstAmount,
                    LineTotal = calc.LineTotal
                });
            }
            // The second save writes all item rows together, inside the same transaction as the
            // header.
            await _db.SaveChangesAsync(cancellationToken);

            // The audit entry is logged only after both saves succeed, and before the commit.
            await _audit.LogAsync(userId, "create", "sales_invoice", invoice.Id,
                null, null, null, null, null,
                request.CompanyId, cancellationToken);

            if (ownsTransaction)
                await transaction!.CommitAsync(cancellationToken);
            return new CreateSalesInvoiceResult(invoice.Id, AlreadyExisted: false);
        }
        catch
        {
            // Rolls back only a transaction begun here. A joined transaction is left to its owner,
            // who receives the rethrown exception.
            if (ownsTransaction)
                await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    // ==================== Resolve and validate raw draft lines ====================

    private async Task<List<PricedLine>> LoadAndPriceLinesAsync(
        long companyId,
        IReadOnlyList<InvoiceLineInput> rawLines,
        CancellationToken cancellationToken)
    {
        // Validation stops at the first bad line, so the error message names only that line's item
        // id.
        if (rawLines.Count == 0)
            throw new AccountingException("INVALID_INVOICE", "An invoice needs at least one item line.");

        var lines = new List<PricedLine>(rawLines.Count);
        foreach (var raw in rawLines)
        {
            // A zero or negative quantity is rejected. A zero rate passes, because only negative
            // rates are refused.
            if (raw.Qty <= 0)
                throw new AccountingException("INVALID_INVOICE", $"Item #{raw.ItemId}: quantity must be greater than zero.");
            if (raw.Rate < 0)
                throw new AccountingException("INVALID_INVOICE", $"Item #{raw.ItemId}: rate cannot be negative.");

            // The item is queried once per line and must belong to the company. A repeated item id
            // is looked up again and kept as a separate line.
            var item = await _db.Items.FirstOrDefaultAsync(
                i => i.Id == raw.ItemId && i.CompanyId == companyId, cancellationToken)
                ?? throw new AccountingException("INVALID_ITEM", $"Item #{raw.ItemId} does not belong to this company.");

            if (!item.IsActive)
                throw new AccountingException("INVALID_ITEM", $"Item \"{item.Name}\" is disabled and cannot be sold/purchased.");

            // GstRate stays null when the item has no rate id or the rate row is not found, and
            // the calculator then receives null for that line.
            GstRate? gstRate = null;
            if (item.GstRateId is not null)
                gstRate = await _db.GstRates.FirstOrDefaultAsync(g => g.Id == item.GstRateId, cancellationToken);

            lines.Add(new PricedLine(item.Id, item.UnitId, item.HsnSac, raw.Qty, raw.Rate, raw.DiscountAmount, gstRate));
        }
        return lines;
    }

    /// <summary>
    /// An explicit due date always wins. Otherwise the selected payment term's
    /// <c>days</c> offset from the invoice date. A missing/foreign term simply
    /// leaves the due date null.
    /// </summary>
    private async Task<DateOnly?> ResolveDueDateAsync(
        long companyId,
        DateOnly invoiceDate,
        long? paymentTermId,
        DateOnly? explicitDueDate,
        CancellationToken cancellationToken)
    {
        // An explicit date is returned as given, even when a payment term is also set. With
        // neither a date nor a term, the result is null.
        if (explicitDueDate is not null || paymentTermId is null)
            return explicitDueDate;

        // The payment term must belong to the company. Example: a term with Days = 30 gives the
        // invoice date plus 30 days. An unknown id, or another company's term, returns null
        // instead of throwing.
        var days = await _db.PaymentTerms
            .Where(p => p.Id == paymentTermId && p.CompanyId == companyId)
            .Select(p => (int?)p.Days)
            .FirstOrDefaultAsync(cancellationToken);

        return days is null ? null : invoiceDate.AddDays(days.Value);
    }

    // ==================== Draft row (resolved, not yet priced) ====================
    private sealed record PricedLine(
        long ItemId,
        long UnitId,
        string? HsnSac,
        decimal Qty,
        decimal Rate,
        decimal DiscountAmount,
        GstRate? GstRate);

    // ==================== Post / Cancel the sales invoice ====================

    public async Task<PostSalesInvoiceResult> PostSalesInvoiceAsync(
        long invoiceId,
        long userId,
        PostSalesInvoiceOptions options,
        CancellationToken cancellationToken = default)
    {
        // Capture whether we own the transaction BEFORE the try so the catch block below
        // knows whether to roll back. When a caller already owns a transaction, we join
        // it — no new nesting — and leave commit/rollback to the caller.
        var ownsTransaction = _db.Database.CurrentTransaction is null;

        // Declared before the try so the finally block can dispose it when we own the
        // transaction; it stays null when a caller already owns one.
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            // ---- Lock and validate the draft invoice ---------------------------------

            // SELECT ... FOR UPDATE: serialises two concurrent posts of the same invoice;
            // the second waits here and reads the committed state once the first
            // commits, where its status check below throws.
            var invoice = await _db.SalesInvoices
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_sales_invoice WHERE id = {invoiceId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Sales invoice not found.");

            // Posted and cancelled invoices both fail here, so posting only ever moves a draft
            // forward and a cancelled invoice cannot be posted again.
            if (invoice.Status != VoucherStatus.Draft)
                throw new AccountingException("INVALID_STATE", $"Only a draft invoice can be posted (current status: {invoice.Status.ToString().ToLowerInvariant()}).");

            // The company and year are checked as they stand at post time, not as they stood when
            // the draft was saved.
            await _vouchers.AssertCompanyAndFyOpenAsync(invoice.CompanyId, invoice.FinancialYearId, cancellationToken);

            // This company row supplies the ledger ids, the negative-stock policy, the valuation
            // method and the default godown used below.
            var company = await _db.Companies.FirstAsync(c => c.Id == invoice.CompanyId, cancellationToken);

            // Lines are read in LineNo order, so stock consumption and stock movements are
            // processed in invoice order.
            var items = await _db.SalesInvoiceItems
                .Where(i => i.InvoiceId == invoiceId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // AR net off: what the customer owes rises by the gross invoice amount
            // plus TCS, net of what they pay up-front at the counter.
            var receivableIncrease = invoice.GrandTotal + invoice.TcsAmount - options.AmountReceived;
            // Example: GrandTotal 1180, TcsAmount 1.18 and AmountReceived 500 give an increase of
            // 681.18, which is checked against the customer's credit limit. A sale fully paid at
            // the counter gives zero or less and skips the check.
            if (receivableIncrease > 0)
            {
                await _outstanding.EnsureWithinCreditLimitAsync(
                    invoice.CompanyId, invoice.CustomerLedgerId, receivableIncrease, cancellationToken);
            }

            // Validate company's ledger configuration ---------------------------------
            if (company.SalesLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Sales ledger is configured for this company (Setup → Ledger configuration).");
            // Each tax ledger is required only when its total is non-zero, so an intrastate
            // invoice needs no IGST ledger. These checks run before any stock is consumed or any
            // voucher is created.
            if (invoice.CgstTotal > 0 && company.OutputCgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output CGST ledger is configured.");
            if (invoice.SgstTotal > 0 && company.OutputSgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output SGST ledger is configured.");
            if (invoice.IgstTotal > 0 && company.OutputIgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output IGST ledger is configured.");
            if (invoice.RoundOff != 0 && company.RoundOffLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Round Off ledger is configured.");
            if (invoice.TcsAmount > 0 && company.TcsPayableLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No TCS Payable ledger is configured for this company.");

            // The customer is debited the full amount owed, including TCS, and the credits below
            // split that amount across sales, taxes, TCS and round-off. Debits equal credits
            // exactly when GrandTotal equals the taxable total plus the three tax totals plus the
            // signed round-off.
            var voucherEntries = new List<VoucherEntryInput>
            {
                new()
                {
                    LedgerId = invoice.CustomerLedgerId,
                    EntryType = BalanceType.Debit,
                    Amount = invoice.GrandTotal + invoice.TcsAmount,
                    Narration = "Sales Invoice"
                }
            };

            // Zero-value amounts are left out instead of being posted as zero entries.
            if (invoice.TaxableTotal > 0)
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.SalesLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.TaxableTotal, Narration = "Sales" });
            if (invoice.CgstTotal > 0)
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.OutputCgstLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.CgstTotal, Narration = "Output CGST" });
            if (invoice.SgstTotal > 0)
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.OutputSgstLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.SgstTotal, Narration = "Output SGST" });
            if (invoice.IgstTotal > 0)
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.OutputIgstLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.IgstTotal, Narration = "Output IGST" });
            if (invoice.TcsAmount > 0)
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.TcsPayableLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.TcsAmount, Narration = "TCS collected" });
            if (invoice.RoundOff != 0)
            {
                // A positive round-off is credited, and a negative one becomes a debit of its
                // absolute value. Example: RoundOff -0.40 posts a 0.40 debit to the round-off
                // ledger.
                voucherEntries.Add(invoice.RoundOff > 0
                    ? new VoucherEntryInput { LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Credit, Amount = invoice.RoundOff, Narration = "Round off" }
                    : new VoucherEntryInput { LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Debit, Amount = -invoice.RoundOff, Narration = "Round off" });
            }

            // ---- Consume stock, collect batch costs ----------------------------------
            var allowShortfall = company.NegativeStockPolicy != NegativeStockPolicy.Block;
            decimal totalIssueCost = 0m;

            // Any policy other than Block lets the valuation service issue more stock than is on
            // hand. The godown falls back to the company default, and `!.Value` throws if neither
            // is set. Each line's TotalCost is added to the total cost of goods issued.
            foreach (var item in items)
            {
                var result = await _valuation.ConsumeStockAsync(new ConsumeStockRequest
                {
                    CompanyId = invoice.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId!.Value,
                    Qty = item.Qty,
                    Method = company.StockValuationMethod,
                    ReferenceType = "sales_invoice",
                    ReferenceId = invoiceId,
                    TxnDate = invoice.InvoiceDate,
                    AllowShortfall = allowShortfall
                }, cancellationToken);

                totalIssueCost += result.TotalCost;
            }

            // ---- Add COGS / Inventory entries ----------------------------------------
            if (totalIssueCost > 0)
            {
                // The inventory and COGS ledgers are required only when the issue has a cost. A
                // zero-cost issue adds no entries and needs neither ledger.
                if (company.InventoryLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG", "No Inventory ledger is configured for this company (Setup → Ledger configuration).");
                if (company.CogsLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG", "No COGS ledger is configured for this company.");

                // A COGS debit and an inventory credit of the same amount balance each other, so
                // they leave the voucher's overall balance unchanged.
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.CogsLedgerId!.Value, EntryType = BalanceType.Debit, Amount = totalIssueCost, Narration = "Cost of Goods Sold" });
                voucherEntries.Add(new VoucherEntryInput { LedgerId = company.InventoryLedgerId!.Value, EntryType = BalanceType.Credit, Amount = totalIssueCost, Narration = "Inventory reduction" });
            }

            // ---- Create and post the main sales voucher ------------------------------
            var voucherResult = await _vouchers.CreateVoucherAsync(
                new CreateVoucherRequest
                {
                    CompanyId = invoice.CompanyId,
                    FinancialYearId = invoice.FinancialYearId,
                    BranchId = invoice.BranchId,
                    VoucherTypeCode = "SALES",
                    VoucherDate = invoice.InvoiceDate,
                    Narration = $"Sales Invoice — {invoice.Narration}".Trim(),
                    Entries = voucherEntries
                }, userId, cancellationToken);

            // Posting returns the voucher number, which becomes the invoice number below. Drafts
            // have no number until this point.
            var postResult = await _vouchers.PostVoucherAsync(voucherResult.Id, userId, cancellationToken);

            // ---- TCS collection register ---------------------------------------------
            if (invoice.TcsAmount > 0)
            {
                // The rate is read from the category as it stands at post time, while the TCS
                // amount is the one stored when the draft was created. FirstAsync throws if the
                // category no longer exists.
                var rateApplied = await _db.TcsCategories
                    .Where(c => c.Id == invoice.TcsCategoryId!.Value)
                    .Select(c => c.Rate)
                    .FirstAsync(cancellationToken);

                await _statutory.RecordTcsCollectionAsync(new RecordTcsCollectionRequest
                {
                    CompanyId = invoice.CompanyId,
                    FinancialYearId = invoice.FinancialYearId,
                    SalesInvoiceId = invoiceId,
                    CategoryId = invoice.TcsCategoryId!.Value,
                    TaxableBase = invoice.TaxableTotal,
                    RateApplied = rateApplied,
                    TcsAmount = invoice.TcsAmount
                }, cancellationToken);
            }

            // ---- Immediate collection: optional RECEIPT voucher (Cash/Bank Dr vs Debtor Cr) ----
            long? receiptVoucherId = null;
            var amountReceived = options.AmountReceived;
            if (amountReceived > 0)
            {
                // These checks run after the sales voucher has already been posted, and a throw
                // here lands in the catch below like any other failure. The cap is GrandTotal, so
                // the amount received at posting can cover at most the invoice total, not the TCS
                // added on top of it.
                if (options.PaymentLedgerId is null)
                    throw new AccountingException("INVALID_INVOICE", "Amount received requires a Cash/Bank ledger.");
                if (amountReceived > invoice.GrandTotal)
                    throw new AccountingException("INVALID_INVOICE", "Amount received cannot exceed the invoice total.");

                // The receipt debits the chosen cash/bank ledger and credits the customer with the
                // same amount, lowering the receivable raised by the sales voucher.
                var receiptResult = await _vouchers.CreateVoucherAsync(
                    new CreateVoucherRequest
                    {
                        CompanyId = invoice.CompanyId,
                        FinancialYearId = invoice.FinancialYearId,
                        BranchId = invoice.BranchId,
                        VoucherTypeCode = "RECEIPT",
                        VoucherDate = invoice.InvoiceDate,
                        Narration = "Receipt against Sales Invoice",
                        Entries =
                        [
                            new VoucherEntryInput { LedgerId = options.PaymentLedgerId.Value, EntryType = BalanceType.Debit, Amount = amountReceived, Narration = "Against invoice" },
                            new VoucherEntryInput { LedgerId = invoice.CustomerLedgerId, EntryType = BalanceType.Credit, Amount = amountReceived, Narration = "Against invoice" }
                        ]
                    }, userId, cancellationToken);

                await _vouchers.PostVoucherAsync(receiptResult.Id, userId, cancellationToken);
                // Set only when a receipt was posted. Cancellation checks this id to decide
                // whether a receipt voucher must be cancelled as well.
                receiptVoucherId = receiptResult.Id;
            }

            // ---- Stock register — record the sales issue -------------------------------
            foreach (var item in items)
            {
                // Each line is also recorded as a SalesIssue movement at its selling rate,
                // separate from the cost-based consumption above. The company's negative-stock
                // policy is passed along with it.
                await _stock.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.SalesIssue,
                    CompanyId = invoice.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    ReferenceType = "sales_invoice",
                    ReferenceId = invoiceId,
                    TxnDate = invoice.InvoiceDate,
                    UserId = userId
                }, company.NegativeStockPolicy, cancellationToken);
            }

            // ---- Finalize invoice row --------------------------------------------------
            invoice.Status = VoucherStatus.Posted;
            // The invoice number is taken from the SALES voucher's number.
            invoice.InvoiceNumber = postResult.VoucherNumber;
            invoice.VoucherId = voucherResult.Id;
            invoice.ReceiptVoucherId = receiptVoucherId;
            // The received amount and payment ledger are stored as passed in options, including a
            // zero amount when nothing was collected.
            invoice.AmountReceived = amountReceived;
            invoice.PaymentLedgerId = options.PaymentLedgerId;
            invoice.PostedBy = userId;
            invoice.PostedAt = DateTime.UtcNow;

            // One save persists the new status and all the posting fields. The row stays locked
            // until the transaction ends.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "sales_invoice", invoiceId,
                null, new { voucherNumber = postResult.VoucherNumber }, null, null, null, invoice.CompanyId, cancellationToken);

            if (ownsTransaction)
                await transaction!.CommitAsync(cancellationToken);

            return new PostSalesInvoiceResult(invoiceId, postResult.VoucherNumber);
        }
        catch
        {
            if (ownsTransaction)
                await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Only dispose a transaction we began — a caller-owned transaction must
            // outlive this method.
            transaction?.Dispose();
        }
    }

    // ==================== Cancel the sales invoice ====================

    public async Task<CancelSalesInvoiceResult> CancelSalesInvoiceAsync(
        long invoiceId,
        long userId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // Uses the same ownership pattern as posting: begin a transaction only when none is open,
        // and commit, roll back or dispose only that one.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;
        try
        {
            // The row is locked as in posting, so a concurrent cancel waits here and then fails
            // the Posted check below.
            var invoice = await _db.SalesInvoices
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_sales_invoice WHERE id = {invoiceId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Sales invoice not found.");

            // Only a posted invoice can be cancelled. Drafts are rejected here, and a second
            // cancel of the same invoice also fails.
            if (invoice.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE", $"Only a posted invoice can be cancelled (current status: {invoice.Status.ToString().ToLowerInvariant()}).");

            // Cancellation is refused whenever the company or the invoice's financial year fails
            // this check, even though the stock reversal is dated today.
            await _vouchers.AssertCompanyAndFyOpenAsync(invoice.CompanyId, invoice.FinancialYearId, cancellationToken);

            var items = await _db.SalesInvoiceItems
                .Where(i => i.InvoiceId == invoiceId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // The company row supplies the default godown that stock is returned to when the
            // invoice has no godown of its own.
            var company = await _db.Companies.FirstAsync(c => c.Id == invoice.CompanyId, cancellationToken);

            // ---- Reverse vouchers ------------------------------------------------------
            if (invoice.ReceiptVoucherId is not null)
            {
                // The receipt is cancelled before the sales voucher, which is the reverse of the
                // order they were posted in.
                await _vouchers.CancelVoucherAsync(
                    invoice.ReceiptVoucherId.Value, userId, reason ?? $"Sales Invoice {invoice.InvoiceNumber} cancelled", cancellationToken);
            }

            // VoucherId is set by a successful post, so a Posted invoice has one here. The
            // reversal number returned is used in both the result and the audit entry.
            var cancelResult = await _vouchers.CancelVoucherAsync(
                invoice.VoucherId!.Value, userId, reason ?? "Sales invoice cancelled", cancellationToken);

            // ---- Move stock back IN ----------------------------------------------------

            // Reverse the sale's batch consumption first, then record the stock coming
            // back in.
            await _valuation.ReverseConsumptionAsync("sales_invoice", invoiceId, cancellationToken);

            // The reversal's effective date is the cancellation date, not the invoice
            // date — computed once, for all lines.
            var cancellationTxnDate = DateOnly.FromDateTime(DateTime.UtcNow);

            // Each line comes back in as a SalesReturn at its selling rate, to the same godown
            // fallback used when posting. It uses the sales_invoice_cancel reference, which keeps
            // it apart from the original sales_invoice movements.
            foreach (var item in items)
            {
                await _stock.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.SalesReturn,
                    CompanyId = invoice.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    ReferenceType = "sales_invoice_cancel",
                    ReferenceId = invoiceId,
                    TxnDate = cancellationTxnDate,
                    UserId = userId
                }, cancellationToken);
            }

            // ---- Status → cancelled, with audit columns --------------------------------
            invoice.Status = VoucherStatus.Cancelled;
            // AmountReceived, PaymentLedgerId and the voucher ids are not changed, so the
            // cancelled row still shows what was posted.
            invoice.CancelledBy = userId;
            invoice.CancelledAt = DateTime.UtcNow;
            invoice.CancelReason = reason;
            // The invoice's TCS collection is taken off the register with it.
            _db.TcsCollections.RemoveRange(await _db.TcsCollections.Where(c => c.SalesInvoiceId == invoiceId).ToListAsync(cancellationToken));

            // One save writes the cancelled status and the removal of the TCS register entry
            // together.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "cancel", "sales_invoice", invoiceId,
                null, new { reversalNumber = cancelResult.ReversalNumber }, reason, null, null, invoice.CompanyId, cancellationToken);

            if (ownsTransaction)
                await transaction!.CommitAsync(cancellationToken);

            return new CancelSalesInvoiceResult(invoiceId, cancelResult.ReversalNumber);
        }
        catch
        {
            if (ownsTransaction)
                await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no invoice has this id. The header uses an inner join on the customer
    /// ledger, so an invoice whose ledger row is missing also yields null.
    /// </summary>
    public async Task<SalesInvoiceWithItemsDto?> GetSalesInvoiceWithItemsAsync(
        long invoiceId,
        CancellationToken cancellationToken = default)
    {
        // Status is returned as lower-case text, so Draft becomes "draft".
        var header = await _db.SalesInvoices
            .Where(i => i.Id == invoiceId)
            .Join(_db.Ledgers, i => i.CustomerLedgerId, l => l.Id, (i, l) => new { i, l })
            .Select(x => new SalesInvoiceDto
            {
                Id = x.i.Id,
                InvoiceNumber = x.i.InvoiceNumber,
                InvoiceDate = x.i.InvoiceDate,
                DueDate = x.i.DueDate,
                PlaceOfSupplyStateCode = x.i.PlaceOfSupplyStateCode,
                CustomerLedgerId = x.i.CustomerLedgerId,
                CustomerName = x.l.Name,
                CustomerCode = x.l.Code,
                CustomerGstin = x.i.CustomerGstin,
                CustomerAddress = x.l.Address,
                CustomerCity = x.l.City,
                CustomerState = x.l.State,
                CustomerPincode = x.l.Pincode,
                Status = x.i.Status.ToString().ToLower(),
                Subtotal = x.i.Subtotal,
                DiscountTotal = x.i.DiscountTotal,
                TaxableTotal = x.i.TaxableTotal,
                CgstTotal = x.i.CgstTotal,
                SgstTotal = x.i.SgstTotal,
                IgstTotal = x.i.IgstTotal,
                RoundOff = x.i.RoundOff,
                GrandTotal = x.i.GrandTotal,
                TcsAmount = x.i.TcsAmount,
                AmountReceived = x.i.AmountReceived,
                Narration = x.i.Narration
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (header is null) return null;

        // Lines come back in LineNo order, joined to their item and unit for display names.
        // Because these are inner joins, a line whose item or unit row is absent is left out.
        var items = await _db.SalesInvoiceItems
            .Where(si => si.InvoiceId == invoiceId)
            .OrderBy(si => si.LineNo)
            .Join(_db.Items, si => si.ItemId, it => it.Id, (si, it) => new { si, it })
            .Join(_db.Units, x => x.si.UnitId, u => u.Id, (x, u) => new SalesInvoiceItemDto
            {
                ItemId = x.si.ItemId,
                ItemName = x.it.Name,
                ItemCode = x.it.Code,
                UnitShortName = u.ShortName,
                Qty = x.si.Qty,
                Rate = x.si.Rate,
                DiscountAmount = x.si.DiscountAmount,
                TaxableValue = x.si.TaxableValue,
                CgstAmount = x.si.CgstAmount,
                SgstAmount = x.si.SgstAmount,
                IgstAmount = x.si.IgstAmount,
                LineTotal = x.si.LineTotal,
                HsnSac = x.si.HsnSac,
                CgstRate = x.si.CgstRate,
                SgstRate = x.si.SgstRate,
                IgstRate = x.si.IgstRate
            })
            .ToListAsync(cancellationToken);

        return new SalesInvoiceWithItemsDto(header, items);
    }

    // ==================== List Sales Invoices ====================

    public async Task<IReadOnlyList<SalesInvoiceDto>> ListSalesInvoicesAsync(
        long companyId,
        long financialYearId,
        string? status = null,
        CancellationToken cancellationToken = default)
    {
        // The list is always limited to one company and one financial year.
        var query = _db.SalesInvoices
            .Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);

        if (status is not null)
        {
            // The status text is parsed without regard to case, so "posted" and "Posted" both
            // work. An unknown value makes Enum.Parse throw ArgumentException.
            var parsedStatus = Enum.Parse<VoucherStatus>(status, true);
            query = query.Where(i => i.Status == parsedStatus);
        }

        // Returns at most 200 invoices, highest id first. This list leaves out the due date, place
        // of supply, GSTIN and address fields that the single-invoice query fills in.
        return await query
            .Join(_db.Ledgers, i => i.CustomerLedgerId, l => l.Id, (i, l) => new { i, l })
            .OrderByDescending(x => x.i.Id)
            .Take(200)
            .Select(x => new SalesInvoiceDto
            {
                Id = x.i.Id,
                InvoiceNumber = x.i.InvoiceNumber,
                InvoiceDate = x.i.InvoiceDate,
                CustomerLedgerId = x.i.CustomerLedgerId,
                CustomerName = x.l.Name,
                CustomerCode = x.l.Code,
                Status = x.i.Status.ToString().ToLower(),
                Subtotal = x.i.Subtotal,
                DiscountTotal = x.i.DiscountTotal,
                TaxableTotal = x.i.TaxableTotal,
                CgstTotal = x.i.CgstTotal,
                SgstTotal = x.i.SgstTotal,
                IgstTotal = x.i.IgstTotal,
                RoundOff = x.i.RoundOff,
                GrandTotal = x.i.GrandTotal,
                TcsAmount = x.i.TcsAmount,
                AmountReceived = x.i.AmountReceived,
                Narration = x.i.Narration
            })
            .ToListAsync(cancellationToken);
    }
}
