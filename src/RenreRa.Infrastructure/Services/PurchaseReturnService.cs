/*
 * Records goods sent back to a supplier against a posted purchase invoice, in three stages driven
 * by the return's Status. CreatePurchaseReturnAsync checks each requested line against the invoice
 * through LoadReturnLinesAsync, prices the lines with GstCalculator and stores a Draft header with
 * numbered items. PostPurchaseReturnAsync locks a Draft row, builds debit-note entries that mirror
 * the invoice's ledger side, moves each line out of stock, consumes valuation, then posts the
 * voucher. CancelPurchaseReturnAsync locks a Posted row, cancels that voucher, reverses the
 * valuation and moves the lines back in. The two read methods project returns joined with supplier
 * ledger and invoice.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Returns;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Partial, full and multi-item Purchase Return, booked against a posted Purchase
/// invoice: a Debit Note voucher mirrors the invoice's ledger entries and the
/// returned quantities are moved out of stock.
///
/// <para>
/// <b>Idempotency.</b> A create request whose idempotency key already has a return
/// for the company gets the existing id back without side-effecting.
/// </para>
///
/// <para>
/// <b>Concurrency.</b> Both <c>PostPurchaseReturnAsync</c> and
/// <c>CancelPurchaseReturnAsync</c> open their transaction and take
/// <c>SELECT FOR UPDATE</c> on the return row before any state-dependent work.
/// </para>
///
/// <para>
/// <b>OVER_RETURN.</b> Each line's return qty is guarded by comparing it to the
/// original invoice line qty minus the sum of already-posted return lines for that
/// same source invoice.
/// </para>
/// </summary>
public sealed class PurchaseReturnService : IPurchaseReturnService
{
    /// <summary>
    /// The context whose CurrentTransaction decides whether each write method opens and owns its
    /// own transaction or joins the caller's.
    /// </summary>
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _voucherService;
    private readonly IStockService _stockService;
    private readonly IValuationService _valuationService;
    private readonly IAuditService _auditService;

    public PurchaseReturnService(
        FinanceDbContext dbContext,
        IVoucherService vouchers,
        IStockService stock,
        IValuationService valuation,
        IAuditService audit)
    {
        _db = dbContext;
        _voucherService = vouchers;
        _stockService = stock;
        _valuationService = valuation;
        _auditService = audit;
    }

    /// <summary>
    /// Creates a Draft Purchase Return. Units, HSN/SAC, rates and GST rates are taken
    /// from the original invoice lines and GST is recomputed server-side from the
    /// returned qty, so the return always mirrors the original invoice's tax fields.
    /// </summary>
    public async Task<CreatePurchaseReturnResult> CreatePurchaseReturnAsync(
        CreatePurchaseReturnRequest request,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // The reason is checked before any transaction is opened, so a blank reason fails without
        // database work; it is stored trimmed.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new AccountingException("INVALID_RETURN", "A reason is required for every purchase return.");
        }

        // When the caller already has a transaction open on this context, the work joins it and
        // commit or rollback is left to that caller; transaction stays null then, which is why
        // every later use is guarded by ownsTransaction.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // A null or empty key skips the lookup, so such requests always create a new return;
            // keys are matched per company only.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                // The cast to long? makes FirstOrDefaultAsync give null rather than 0 when no
                // return has this key.
                var existingId = await _db.PurchaseReturns
                    .Where(r => r.CompanyId == request.CompanyId && r.IdempotencyKey == request.IdempotencyKey)
                    .Select(r => (long?)r.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId is not null)
                {
                    // A replay returns the stored id without checking that the new request body
                    // matches the one first sent with the key.
                    if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
                    return new CreatePurchaseReturnResult(existingId.Value, IdempotentReplay: true);
                }
            }

            // The company and financial year must be open before anything is read or written for
            // the return.
            await _voucherService.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);

            // The invoice is matched on company as well as id, so an invoice of another company
            // reads as NOT_FOUND.
            var invoice = await _db.PurchaseInvoices.FirstOrDefaultAsync(
                i => i.Id == request.OriginalInvoiceId && i.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Original purchase invoice not found.");
            // Draft or cancelled invoices are refused; only posted ones have ledger entries that a
            // debit note can mirror.
            if (invoice.Status != VoucherStatus.Posted)
            {
                throw new AccountingException("INVALID_STATE", "Only a posted purchase invoice can be returned against.");
            }

            // FirstAsync throws rather than returning null if the company or supplier ledger row
            // is missing.
            var company = await _db.Companies.FirstAsync(c => c.Id == request.CompanyId, cancellationToken);
            var supplier = await _db.Ledgers.FirstAsync(l => l.Id == invoice.SupplierLedgerId, cancellationToken);

            // Lines come back in request order, already checked for quantity, invoice membership
            // and remaining returnable quantity.
            var lines = await LoadReturnLinesAsync(request.OriginalInvoiceId, request.Lines, cancellationToken);

            // Each line carries its share of the invoice line's discount, so a return is priced as
            // it was billed. Rate and GST rate come from the invoice line, not from the request.
            var gstInputs = lines.Select(l => new GstLineInput(l.ItemId, l.Qty, l.Rate, l.Discount, l.GstRate)).ToList();
            // Company and supplier state codes go to the calculator with the lines; its result
            // supplies both the header totals and the per-line figures written below.
            var totals = GstCalculator.ComputeInvoiceTotals(gstInputs, company.StateCode, supplier.StateCode);

            // Supplier, GSTIN and place of supply are copied from the invoice, not taken from the
            // request, so the return cannot name a different supplier.
            var purchaseReturn = new PurchaseReturn
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                BranchId = request.BranchId,
                OriginalInvoiceId = request.OriginalInvoiceId,
                ReturnDate = request.ReturnDate,
                SupplierLedgerId = invoice.SupplierLedgerId,
                SupplierGstin = invoice.SupplierGstin,
                PlaceOfSupplyStateCode = invoice.PlaceOfSupplyStateCode,
                GodownId = request.GodownId,
                Reason = request.Reason.Trim(),
                Status = VoucherStatus.Draft,
                Subtotal = totals.Subtotal,
                DiscountTotal = totals.DiscountTotal,
                TaxableTotal = totals.TaxableTotal,
                CgstTotal = totals.CgstTotal,
                SgstTotal = totals.SgstTotal,
                IgstTotal = totals.IgstTotal,
                RoundOff = totals.RoundOff,
                GrandTotal = totals.GrandTotal,
                Narration = request.Narration,
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            };
            _db.PurchaseReturns.Add(purchaseReturn);
            // This first save assigns purchaseReturn.Id, which the item rows need as ReturnId;
            // both saves run inside the same transaction.
            await _db.SaveChangesAsync(cancellationToken);

            // Pairs lines[i] with totals.Items[i] by index, relying on the calculator keeping
            // input order and count; LineNo starts at 1.
            for (var i = 0; i < totals.Items.Count; i++)
            {
                var line = lines[i];
                var gstLine = totals.Items[i];
                // Unit and HSN/SAC come from the invoice-derived line, while qty, rate, discount,
                // taxable value and tax figures come from the GST result.
                _db.PurchaseReturnItems.Add(new PurchaseReturnItem
                {
                    ReturnId = purchaseReturn.Id,
                    LineNo = i + 1,
                    ItemId = gstLine.ItemId,
                    HsnSac = line.HsnSac,
                    Qty = gstLine.Qty,
                    UnitId = line.UnitId,
                    Rate = gstLine.Rate,
                    DiscountAmount = gstLine.DiscountAmount,
                    TaxableValue = gstLine.TaxableValue,
                    GstRateId = gstLine.GstRateId,
                    CgstRate = gstLine.CgstRate,
                    SgstRate = gstLine.SgstRate,
                    IgstRate = gstLine.IgstRate,
                    CgstAmount = gstLine.CgstAmount,
                    SgstAmount = gstLine.SgstAmount,
                    IgstAmount = gstLine.IgstAmount,
                    LineTotal = gstLine.LineTotal,
                });
            }
            await _db.SaveChangesAsync(cancellationToken);

            // The create audit entry carries only the action and id, with no old or new values.
            await _auditService.LogAsync(
                userId, "create", "purchase_return", purchaseReturn.Id, null, null, null, null, null,
                request.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CreatePurchaseReturnResult(purchaseReturn.Id, IdempotentReplay: false);
        }
        catch
        {
            // Rollback happens only on an owned transaction; a joined one is left for the caller
            // to roll back as the exception propagates.
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Runs after commit and after rollback alike; the null-conditional covers the joined
            // case where no transaction was opened here.
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Turns request lines into priced ReturnLine records in request order, throwing on the first
    /// line that is non-positive, not on the invoice, or beyond what remains returnable.
    /// </summary>
    private async Task<List<ReturnLine>> LoadReturnLinesAsync(
        long originalInvoiceId,
        IReadOnlyList<ReturnLineInput> rawLines,
        CancellationToken cancellationToken)
    {
        // An empty line list is refused before the invoice is read.
        if (rawLines.Count == 0)
        {
            throw new AccountingException("INVALID_RETURN", "A return needs at least one item line.");
        }

        // Merging example: the same item on two bill lines, 10 at 100 and 5 at 130, becomes qty 15
        // at rate (1000 + 650) / 15 = 110, with both discounts summed; unit, HSN/SAC and GST rate
        // id come from the first of those lines.
        var originalItems = await _db.PurchaseInvoiceItems
            .Where(i => i.InvoiceId == originalInvoiceId)
            .ToListAsync(cancellationToken);
        // An item on several bill lines (say at two rates) counts as one line: their quantities and
        // discounts added, priced at their average rate.
        var byItem = originalItems.GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Count() == 1 ? g.First() : new PurchaseInvoiceItem
        {
            ItemId = g.Key, UnitId = g.First().UnitId, HsnSac = g.First().HsnSac, GstRateId = g.First().GstRateId,
            Qty = g.Sum(i => i.Qty), Rate = g.Sum(i => i.Qty * i.Rate) / g.Sum(i => i.Qty), DiscountAmount = g.Sum(i => i.DiscountAmount),
        });

        // Each request line is checked on its own against posted returns, so two request lines for
        // the same item are not added together by this loop.
        var lines = new List<ReturnLine>(rawLines.Count);
        foreach (var raw in rawLines)
        {
            // Zero and negative quantities are both refused.
            if (raw.Qty <= 0m)
            {
                throw new AccountingException("INVALID_RETURN", $"Item #{raw.ItemId}: quantity must be greater than zero.");
            }
            // Looked up by item, so a request line may name any item that appears on at least one
            // invoice line.
            if (!byItem.TryGetValue(raw.ItemId, out var original))
            {
                throw new AccountingException("INVALID_RETURN", $"Item #{raw.ItemId} was not on the original invoice.");
            }

            // Sums this item's quantity across returns of the same invoice whose status is Posted;
            // Draft and Cancelled returns do not count. The decimal? cast lets the sum over no
            // rows come back null, which becomes 0.
            var alreadyReturned = await _db.PurchaseReturnItems
                .Where(pri => pri.ItemId == original.ItemId
                              && _db.PurchaseReturns.Any(pr =>
                                  pr.Id == pri.ReturnId
                                  && pr.OriginalInvoiceId == originalInvoiceId
                                  && pr.Status == VoucherStatus.Posted))
                .SumAsync(pri => (decimal?)pri.Qty, cancellationToken) ?? 0m;
            // Example: invoiced 15 with 4 already returned on posted returns leaves 11; a request
            // for 12 fails with OVER_RETURN, one for 11 passes.
            var returnable = original.Qty - alreadyReturned;
            if (raw.Qty > returnable)
            {
                throw new AccountingException(
                    "OVER_RETURN",
                    $"Item #{raw.ItemId}: only {returnable:F3} remains returnable (invoiced {original.Qty:F3}, already returned {alreadyReturned:F3}).");
            }

            // GstRate stays null when the invoice line has no rate id, and also when the id finds
            // no row.
            GstRate? gstRate = null;
            if (original.GstRateId is not null)
            {
                gstRate = await _db.GstRates.FirstOrDefaultAsync(g => g.Id == original.GstRateId, cancellationToken);
            }

            // The invoice line's discount is shared in proportion to the returned quantity.
            var discount = decimal.Round(original.DiscountAmount * raw.Qty / original.Qty, 2, MidpointRounding.AwayFromZero);
            // Discount example: an invoice discount of 30 over qty 15 gives a return of 4 a
            // discount of 30 × 4 / 15 = 8.00; the rate is the invoice rate, or the averaged rate
            // for a merged item.
            lines.Add(new ReturnLine(original.ItemId, original.UnitId, original.HsnSac, raw.Qty, original.Rate, discount, gstRate));
        }

        return lines;
    }

    /// <summary>
    /// Posts a Draft Purchase Return: the mirror ledger reversal (Dr Supplier /
    /// Cr Purchase &amp; Input GST) plus the stock-out of each returned line.
    /// </summary>
    public async Task<PostPurchaseReturnResult> PostPurchaseReturnAsync(
        long returnId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // Concurrency guard — lock the row before the "is it Draft?" check.
            var purchaseReturn = await _db.PurchaseReturns
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_purchase_return WHERE id = {returnId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Purchase return not found.");
            // The row lock is held until commit or rollback, so a second concurrent post waits,
            // then sees Posted here and fails instead of booking twice.
            if (purchaseReturn.Status != VoucherStatus.Draft)
            {
                throw new AccountingException(
                    "INVALID_STATE",
                    $"Only a draft return can be posted (current status: {purchaseReturn.Status.ToString().ToLowerInvariant()}).");
            }

            await _voucherService.AssertCompanyAndFyOpenAsync(
                purchaseReturn.CompanyId, purchaseReturn.FinancialYearId, cancellationToken);

            // The invoice is read again at post time and must still be posted, since it may have
            // been cancelled after the draft was made.
            var invoice = await _db.PurchaseInvoices.FirstAsync(
                i => i.Id == purchaseReturn.OriginalInvoiceId, cancellationToken);
            if (invoice.Status != VoucherStatus.Posted)
            {
                throw new AccountingException("INVALID_STATE", "The original invoice is no longer posted.");
            }

            var company = await _db.Companies.FirstAsync(
                c => c.Id == purchaseReturn.CompanyId, cancellationToken);
            // Ordering by LineNo makes stock movements follow the order the lines were created in.
            var items = await _db.PurchaseReturnItems
                .Where(i => i.ReturnId == returnId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // 1) Mirror ledger reversal — Dr Supplier / Cr Purchase & Input GST.
            var purchaseLedgerId = company.PurchaseLedgerId
                ?? throw new AccountingException("MISSING_LEDGER_CONFIG", "No Purchase ledger is configured for this company.");
            // Every needed ledger is checked before any entry is built or stock moved, so a
            // missing setting fails with no side effects; each tax ledger is required only when
            // its total is above zero.
            if (purchaseReturn.CgstTotal > 0m && company.InputCgstLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input CGST ledger is configured.");
            }
            if (purchaseReturn.SgstTotal > 0m && company.InputSgstLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input SGST ledger is configured.");
            }
            if (purchaseReturn.IgstTotal > 0m && company.InputIgstLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input IGST ledger is configured.");
            }
            if (purchaseReturn.RoundOff != 0m && company.RoundOffLedgerId is null)
            {
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Round Off ledger is configured.");
            }

            // Supplier debit equals GrandTotal; the credits are taxable value and each tax.
            // Example: taxable 1000.40, CGST 90.04, SGST 90.04 total 1180.48; with GrandTotal 1180
            // and RoundOff -0.48 the round-off debit of 0.48 makes debits 1180.48 equal credits.
            var entries = new List<VoucherEntryInput>
            {
                new()
                {
                    LedgerId = purchaseReturn.SupplierLedgerId,
                    EntryType = BalanceType.Debit,
                    Amount = purchaseReturn.GrandTotal,
                    Narration = "Purchase Return",
                },
            };
            // A zero taxable total adds no purchase credit line, so no zero-amount entry reaches
            // the voucher.
            if (purchaseReturn.TaxableTotal > 0m)
            {
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = purchaseLedgerId,
                    EntryType = BalanceType.Credit,
                    Amount = purchaseReturn.TaxableTotal,
                    Narration = "Purchase Return",
                });
            }
            if (purchaseReturn.CgstTotal > 0m)
            {
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.InputCgstLedgerId!.Value,
                    EntryType = BalanceType.Credit,
                    Amount = purchaseReturn.CgstTotal,
                    Narration = "Input CGST reversal",
                });
            }
            if (purchaseReturn.SgstTotal > 0m)
            {
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.InputSgstLedgerId!.Value,
                    EntryType = BalanceType.Credit,
                    Amount = purchaseReturn.SgstTotal,
                    Narration = "Input SGST reversal",
                });
            }
            if (purchaseReturn.IgstTotal > 0m)
            {
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.InputIgstLedgerId!.Value,
                    EntryType = BalanceType.Credit,
                    Amount = purchaseReturn.IgstTotal,
                    Narration = "Input IGST reversal",
                });
            }
            // The sign of RoundOff chooses the side while the amount is always positive: +0.30
            // credits 0.30, -0.48 debits 0.48.
            if (purchaseReturn.RoundOff != 0m)
            {
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.RoundOffLedgerId!.Value,
                    EntryType = purchaseReturn.RoundOff > 0m ? BalanceType.Credit : BalanceType.Debit,
                    Amount = purchaseReturn.RoundOff > 0m ? purchaseReturn.RoundOff : -purchaseReturn.RoundOff,
                    Narration = "Round off",
                });
            }

            // The godown is the return's own, else the invoice's, else the company default; the
            // same chain is used again on cancel.
            var godownId = purchaseReturn.GodownId ?? invoice.GodownId ?? company.DefaultGodownId;
            // Any policy other than Block lets valuation consumption go short; the stock movement
            // itself is given the policy directly.
            var allowShortfall = company.NegativeStockPolicy != NegativeStockPolicy.Block;

            // 2) Stock-out per line, then the matching valuation consumption.
            foreach (var line in items)
            {
                // Stock leaves before the voucher is created, but all of it sits in the same
                // transaction, so a later failure rolls the movement back when the transaction is
                // owned here.
                await _stockService.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.PurchaseReturn,
                    CompanyId = purchaseReturn.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = godownId,
                    Qty = line.Qty,
                    ReferenceType = "purchase_return",
                    ReferenceId = returnId,
                    TxnDate = purchaseReturn.ReturnDate,
                    UserId = userId,
                }, company.NegativeStockPolicy, cancellationToken);

                // The pair "purchase_return" and returnId is the key CancelPurchaseReturnAsync
                // passes to ReverseConsumptionAsync to undo exactly these consumptions.
                await _valuationService.ConsumeStockAsync(new ConsumeStockRequest
                {
                    CompanyId = purchaseReturn.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = godownId!.Value,
                    Qty = line.Qty,
                    Method = company.StockValuationMethod,
                    ReferenceType = "purchase_return",
                    ReferenceId = returnId,
                    TxnDate = purchaseReturn.ReturnDate,
                    AllowShortfall = allowShortfall,
                }, cancellationToken);
            }

            var voucherService = _voucherService;
            // The voucher is created and then posted as two calls; its reference number is the
            // original invoice number.
            var voucher = await voucherService.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = purchaseReturn.CompanyId,
                FinancialYearId = purchaseReturn.FinancialYearId,
                BranchId = purchaseReturn.BranchId,
                VoucherTypeCode = "DEBIT_NOTE", // Debit note — reduces supplier liability on a goods return
                VoucherDate = purchaseReturn.ReturnDate,
                Narration = $"Purchase Return — {purchaseReturn.Reason}",
                ReferenceNumber = invoice.InvoiceNumber,
                Entries = entries,
            }, userId, cancellationToken);

            var posted = await voucherService.PostVoucherAsync(voucher.Id, userId, cancellationToken);

            // Status becomes Posted only after the voucher has been posted, so any failure above
            // leaves the return a Draft.
            purchaseReturn.Status = VoucherStatus.Posted;
            purchaseReturn.ReturnNumber = posted.VoucherNumber; // ensure the surfaced number is the voucher number
            purchaseReturn.VoucherId = voucher.Id;
            purchaseReturn.PostedBy = userId;
            purchaseReturn.PostedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);

            // The audit entry stores the voucher number given to the return.
            await _auditService.LogAsync(
                userId, "post", "purchase_return", returnId,
                oldValues: null, newValues: new { return_number = posted.VoucherNumber },
                reason: null, ipAddress: null, userAgent: null,
                companyId: purchaseReturn.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new PostPurchaseReturnResult(returnId, posted.VoucherNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Cancels a Posted Purchase Return: cancels its voucher, reverses the valuation
    /// consumption and moves each returned line back into stock.
    /// </summary>
    public async Task<CancelPurchaseReturnResult> CancelPurchaseReturnAsync(
        long returnId,
        long userId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // Concurrency guard — lock the row before the "is it Posted?" check.
            var purchaseReturn = await _db.PurchaseReturns
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_purchase_return WHERE id = {returnId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Purchase return not found.");
            // The lock is taken before this check, so two concurrent cancels cannot both pass it.
            if (purchaseReturn.Status != VoucherStatus.Posted)
            {
                throw new AccountingException(
                    "INVALID_STATE",
                    $"Only a posted return can be cancelled (current status: {purchaseReturn.Status.ToString().ToLowerInvariant()}).");
            }

            await _voucherService.AssertCompanyAndFyOpenAsync(
                purchaseReturn.CompanyId, purchaseReturn.FinancialYearId, cancellationToken);

            // Items are read before anything is reversed, since each line's quantity and rate
            // drive the stock-in below.
            var items = await _db.PurchaseReturnItems.Where(i => i.ReturnId == returnId).OrderBy(i => i.LineNo).ToListAsync(cancellationToken);
            var invoice = await _db.PurchaseInvoices.FirstAsync(i => i.Id == purchaseReturn.OriginalInvoiceId, cancellationToken);
            var company = await _db.Companies.FirstAsync(c => c.Id == purchaseReturn.CompanyId, cancellationToken);
            // Resolved from current data with the same chain as posting, so stock returns to the
            // same godown as long as those settings are unchanged.
            var godownId = purchaseReturn.GodownId ?? invoice.GodownId ?? company.DefaultGodownId;

            // 1) Cancel the return's voucher first.
            var reversal = await _voucherService.CancelVoucherAsync(
                purchaseReturn.VoucherId!.Value, userId, reason ?? "Purchase return cancelled", cancellationToken);

            // 2) Reverse the valuation consumption, then move each item back in.
            await _valuationService.ReverseConsumptionAsync("purchase_return", returnId, cancellationToken);

            // The stock-in is dated today in UTC, not the return date, uses each line's rate, and
            // is tagged "purchase_return_cancel" to tell it apart from the posting movements;
            // VoucherId was set when the return was posted.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            foreach (var line in items)
            {
                await _stockService.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.PurchaseReturn,
                    CompanyId = purchaseReturn.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = godownId,
                    Qty = line.Qty,
                    Rate = line.Rate,
                    ReferenceType = "purchase_return_cancel",
                    ReferenceId = returnId,
                    TxnDate = today,
                    UserId = userId,
                }, cancellationToken);
            }

            // CancelReason stores the caller's reason as given, even when it is null and the
            // voucher was cancelled with the default text.
            purchaseReturn.Status = VoucherStatus.Cancelled;
            purchaseReturn.CancelledBy = userId;
            purchaseReturn.CancelledAt = DateTime.UtcNow;
            purchaseReturn.CancelReason = reason;
            await _db.SaveChangesAsync(cancellationToken);

            // The audit entry records the reversal number returned by the voucher cancellation.
            await _auditService.LogAsync(
                userId, "cancel", "purchase_return", returnId,
                oldValues: null, newValues: new { reversal_number = reversal.ReversalNumber },
                reason: reason, ipAddress: null, userAgent: null,
                companyId: purchaseReturn.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CancelPurchaseReturnResult(returnId, reversal.ReversalNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <inheritdoc />
    public async Task<PurchaseReturnWithItemsDto?> GetPurchaseReturnWithItemsAsync(
        long returnId, CancellationToken cancellationToken = default)
    {
        // Inner joins to the supplier ledger and invoice mean a return missing either row comes
        // back as null, as does an unknown id.
        var dto = await _db.PurchaseReturns
            .Where(r => r.Id == returnId)
            .Join(_db.Ledgers, r => r.SupplierLedgerId, l => l.Id, (r, l) => new { r, l })
            .Join(_db.PurchaseInvoices, x => x.r.OriginalInvoiceId, pi => pi.Id, (x, pi) => new PurchaseReturnDto
            {
                Id = x.r.Id, ReturnNumber = x.r.ReturnNumber, OriginalInvoiceId = x.r.OriginalInvoiceId,
                OriginalInvoiceNumber = pi.InvoiceNumber, ReturnDate = x.r.ReturnDate, SupplierName = x.l.Name,
                Reason = x.r.Reason, Status = x.r.Status.ToString().ToLower(),
                TaxableTotal = x.r.TaxableTotal, CgstTotal = x.r.CgstTotal, SgstTotal = x.r.SgstTotal,
                IgstTotal = x.r.IgstTotal, GrandTotal = x.r.GrandTotal,
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (dto is null) return null;

        // The item query is started here and awaited only when the result is built; lines whose
        // item or unit row is missing are dropped by the inner joins.
        var baseLines = _db.PurchaseReturnItems
            .Where(i => i.ReturnId == returnId)
            .OrderBy(i => i.LineNo)
            .Join(_db.Items, i => i.ItemId, it => it.Id, (i, it) => new
            {
                i.ItemId,
                ItemName = it.Name,
                ItemCode = it.Code,
                i.UnitId,
                i.Qty,
                i.Rate,
                i.TaxableValue,
                i.LineTotal,
            })
            .Join(_db.Units, x => x.UnitId, u => u.Id, (x, u) => new InvoiceLineSnapshot(
                x.ItemId, x.ItemName, x.ItemCode, u.ShortName, x.Qty, x.Rate, x.TaxableValue, x.LineTotal))
            .ToListAsync(cancellationToken);

        // Pairs the header DTO with the item snapshots in LineNo order.
        return new PurchaseReturnWithItemsDto(dto, await baseLines);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PurchaseReturnDto>> ListPurchaseReturnsAsync(
        long companyId, long financialYearId, string? status = null,
        CancellationToken cancellationToken = default)
    {
        // Results are always limited to one company and one financial year.
        var query = _db.PurchaseReturns
            .Where(r => r.CompanyId == companyId && r.FinancialYearId == financialYearId);
        if (status is not null)
        {
            // Matching ignores case, and text that names no VoucherStatus makes Enum.Parse throw
            // rather than return an empty list.
            var parsedStatus = Enum.Parse<VoucherStatus>(status, ignoreCase: true);
            query = query.Where(r => r.Status == parsedStatus);
        }

        // The newest 200 by id are taken before the joins, so rows dropped by a missing ledger or
        // invoice leave fewer than 200.
        return await query
            .OrderByDescending(r => r.Id)
            .Take(200)
            .Join(_db.Ledgers, r => r.SupplierLedgerId, l => l.Id, (r, l) => new { r, l })
            .Join(_db.PurchaseInvoices, x => x.r.OriginalInvoiceId, pi => pi.Id, (x, pi) => new PurchaseReturnDto
            {
                Id = x.r.Id, ReturnNumber = x.r.ReturnNumber, OriginalInvoiceId = x.r.OriginalInvoiceId,
                OriginalInvoiceNumber = pi.InvoiceNumber, ReturnDate = x.r.ReturnDate, SupplierName = x.l.Name,
                Reason = x.r.Reason, Status = x.r.Status.ToString().ToLower(),
                TaxableTotal = x.r.TaxableTotal, CgstTotal = x.r.CgstTotal, SgstTotal = x.r.SgstTotal,
                IgstTotal = x.r.IgstTotal, GrandTotal = x.r.GrandTotal,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Carries the invoice-derived unit, HSN/SAC, rate and GST rate together with the requested qty
    /// and its share of the discount, feeding both GstLineInput and the stored item rows.
    /// </summary>
    private sealed record ReturnLine(
        long ItemId,
        long UnitId,
        string? HsnSac,
        decimal Qty,
        decimal Rate,
        decimal Discount,
        Domain.Entities.GstRate? GstRate);
}
