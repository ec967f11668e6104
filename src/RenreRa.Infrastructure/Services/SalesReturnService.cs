/*
 * Handles customer returns against a posted sales invoice in three steps: create a draft, post it
 * as a credit note, and cancel it; it also reads returns back for display. CreateSalesReturnAsync
 * uses LoadReturnLinesAsync to copy pricing from the invoice lines and check how much is still
 * returnable, then stores the header and items as a Draft with totals from GstCalculator.
 * PostSalesReturnAsync locks the draft, checks returnable quantities again, builds ledger entries,
 * writes cost layers and stock-in movements, then creates and posts a CREDIT_NOTE voucher.
 * CancelSalesReturnAsync reverses that voucher, voids the layers and moves the stock back out.
 * GetReturnedQtyAsync counts only Posted returns, so a return's status decides whether its
 * quantity is counted against the invoice. Each writing method joins a transaction the caller
 * already opened; if there is none, it opens, commits and rolls back its own.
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
/// The injected FinanceDbContext is shared by every method here, so its CurrentTransaction shows
/// whether a caller has already opened a transaction that these methods should join.
/// </summary>
public sealed class SalesReturnService(
    FinanceDbContext dbContext, IVoucherService vouchers, IStockService stock,
    IValuationService valuation, IAuditService audit) : ISalesReturnService
{
    // ------------------------------------------------------------- create (draft)

    public async Task<CreateSalesReturnResult> CreateSalesReturnAsync(
        CreateSalesReturnRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // The reason must contain something other than whitespace; it is trimmed before it is
        // stored, and at posting it becomes part of the credit note's narration.
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new AccountingException("INVALID_RETURN", "A reason is required for every sales return.");

        // When a caller's transaction is active, transaction stays null and every commit or
        // rollback below is guarded by ownsTransaction, so the caller alone ends its transaction.
        var ownsTransaction = dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await dbContext.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // A null or empty key skips the replay check, so each such call creates a new return.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                // A repeated key within the same company returns the stored return's id whatever
                // its status and whatever lines the new request carries; the request is not
                // compared.
                var existingId = await dbContext.SalesReturns
                    .Where(r => r.CompanyId == request.CompanyId &&
                                r.IdempotencyKey == request.IdempotencyKey)
                    .Select(r => (long?)r.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                if (existingId is { } replayId)
                {
                    // On a replay nothing has been written, but the transaction this method opened
                    // is still committed so that it is closed before returning.
                    if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
                    return new CreateSalesReturnResult(replayId, Replayed: true);
                }
            }

            // The company and financial year are checked through the voucher service before the
            // invoice is read or anything is written.
            await vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);

            // The invoice is looked up within the requesting company, so an id that belongs to
            // another company is reported as not found.
            var invoice = await dbContext.SalesInvoices
                .FirstOrDefaultAsync(i => i.Id == request.OriginalInvoiceId && i.CompanyId == request.CompanyId,
                    cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Original sales invoice not found.");

            if (invoice.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE", "Only a posted sales invoice can be returned against.");

            // FirstAsync throws InvalidOperationException rather than AccountingException if the
            // company or customer ledger row is missing.
            var company = await dbContext.Companies.FirstAsync(c => c.Id == request.CompanyId, cancellationToken);
            var customer = await dbContext.Ledgers.FirstAsync(l => l.Id == invoice.CustomerLedgerId, cancellationToken);

            // Returns one ReturnLine per request line, in request order; it throws on an empty
            // request, a non-positive quantity, an item that is not on the invoice, or an
            // over-return.
            var lines = await LoadReturnLinesAsync(request.OriginalInvoiceId, request.Lines, cancellationToken);

            // Each line carries its share of the invoice line's discount, so a return is priced as
            // it was billed. The company and customer state codes decide whether CGST plus SGST or
            // IGST applies.
            var totals = GstCalculator.ComputeInvoiceTotals(
                lines.Select(l => new GstLineInput(l.ItemId, l.Qty, l.Rate, l.Discount, l.GstRate)).ToList(),
                company.StateCode, customer.StateCode);

            var salesReturn = new SalesReturn
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                BranchId = request.BranchId,
                OriginalInvoiceId = request.OriginalInvoiceId,
                ReturnDate = request.ReturnDate,
                CustomerLedgerId = invoice.CustomerLedgerId,
                CustomerGstin = invoice.CustomerGstin,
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
                CreatedAt = DateTime.UtcNow
            };
            dbContext.SalesReturns.Add(salesReturn);
            // The header is saved first so that its generated Id exists before the item rows refer
            // to it through ReturnId.
            await dbContext.SaveChangesAsync(cancellationToken);

            // lines[i] is paired with totals.Items[i], so this relies on the calculator returning
            // one item per input in the same order. UnitId and HsnSac come from the line because
            // GstLineInput does not carry them. LineNo counts from 1.
            for (var i = 0; i < totals.Items.Count; i++)
            {
                var line = lines[i];
                var comp = totals.Items[i];
                dbContext.SalesReturnItems.Add(new SalesReturnItem
                {
                    ReturnId = salesReturn.Id,
                    LineNo = i + 1,
                    ItemId = comp.ItemId,
                    HsnSac = line.HsnSac,
                    Qty = comp.Qty,
                    UnitId = line.UnitId,
                    Rate = comp.Rate,
                    DiscountAmount = comp.DiscountAmount,
                    TaxableValue = comp.TaxableValue,
                    GstRateId = comp.GstRateId,
                    CgstRate = comp.CgstRate,
                    SgstRate = comp.SgstRate,
                    IgstRate = comp.IgstRate,
                    CgstAmount = comp.CgstAmount,
                    SgstAmount = comp.SgstAmount,
                    IgstAmount = comp.IgstAmount,
                    LineTotal = comp.LineTotal
                });
            }
            await dbContext.SaveChangesAsync(cancellationToken);

            await audit.LogAsync(userId, "create", "sales_return", salesReturn.Id,
                companyId: request.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CreateSalesReturnResult(salesReturn.Id, Replayed: false);
        }
        catch
        {
            // Only a transaction this method opened is rolled back here; inside a caller's
            // transaction the exception is rethrown and the caller decides.
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    // ------------------------------------------------------------------ post

    public async Task<PostSalesReturnResult> PostSalesReturnAsync(
        long returnId, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await dbContext.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // FOR UPDATE locks the row until the enclosing transaction ends, so two concurrent
            // posts of the same return are handled one after the other and the second fails the
            // Draft check. returnId is sent as a parameter by FromSqlInterpolated.
            var salesReturn = await dbContext.SalesReturns
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_sales_return WHERE id = {returnId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Sales return not found.");

            if (salesReturn.Status != VoucherStatus.Draft)
                throw new AccountingException("INVALID_STATE",
                    $"Only a draft return can be posted (current status: {salesReturn.Status.ToString().ToLowerInvariant()}).");

            await vouchers.AssertCompanyAndFyOpenAsync(
                salesReturn.CompanyId, salesReturn.FinancialYearId, cancellationToken);

            // The invoice may have been cancelled after the draft was created, so it is checked
            // again here.
            var originalInvoice = await dbContext.SalesInvoices
                .FirstAsync(i => i.Id == salesReturn.OriginalInvoiceId, cancellationToken);
            if (originalInvoice.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE",
                    "The original invoice is no longer posted.");

            var company = await dbContext.Companies.FirstAsync(c => c.Id == salesReturn.CompanyId, cancellationToken);

            var items = await dbContext.SalesReturnItems
                .Where(i => i.ReturnId == returnId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // Drafts are not counted by GetReturnedQtyAsync, so several drafts can each pass
            // creation and the check must be repeated. For example, invoiced 10 with drafts A=6
            // and B=6: posting A sees 0 returned and passes; posting B sees 6 returned, leaving 4,
            // and fails. This return is still a Draft, so it is not counted against itself.
            var invoicedLines = await dbContext.SalesInvoiceItems
                .Where(i => i.InvoiceId == salesReturn.OriginalInvoiceId)
                .ToListAsync(cancellationToken);
            // Grouping by item adds together several lines of the same item within this return
            // before comparing them with the remaining quantity.
            foreach (var group in items.GroupBy(i => i.ItemId))
            {
                var invoicedQty = invoicedLines.Where(l => l.ItemId == group.Key).Sum(l => l.Qty);
                var returnedQty = await GetReturnedQtyAsync(salesReturn.OriginalInvoiceId, group.Key, cancellationToken);
                var remainingQty = invoicedQty - returnedQty;
                if (group.Sum(i => i.Qty) > remainingQty)
                    throw new AccountingException("OVER_RETURN",
                        $"Item #{group.Key}: only {remainingQty:F3} remains returnable (invoiced {invoicedQty:F3}, already returned {returnedQty:F3}).");
            }

            // Ledger settings are checked before any stock or valuation call. The Sales ledger is
            // always required; each tax ledger only when its total is positive; the Round Off
            // ledger only when RoundOff is nonzero.
            if (company.SalesLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Sales ledger is configured for this company.");
            if (salesReturn.CgstTotal > 0 && company.OutputCgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output CGST ledger is configured.");
            if (salesReturn.SgstTotal > 0 && company.OutputSgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output SGST ledger is configured.");
            if (salesReturn.IgstTotal > 0 && company.OutputIgstLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Output IGST ledger is configured.");
            if (salesReturn.RoundOff != 0 && company.RoundOffLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No Round Off ledger is configured.");

            // The customer is credited with the grand total. The sales and output tax ledgers are
            // debited, and a zero amount gets no entry.
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = salesReturn.CustomerLedgerId, EntryType = BalanceType.Credit,
                        Amount = salesReturn.GrandTotal, Narration = "Sales Return" }
            };
            if (salesReturn.TaxableTotal > 0)
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.SalesLedgerId!.Value, EntryType = BalanceType.Debit,
                    Amount = salesReturn.TaxableTotal, Narration = "Sales Return"
                });
            if (salesReturn.CgstTotal > 0)
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.OutputCgstLedgerId!.Value, EntryType = BalanceType.Debit,
                    Amount = salesReturn.CgstTotal, Narration = "Output CGST reversal"
                });
            if (salesReturn.SgstTotal > 0)
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.OutputSgstLedgerId!.Value, EntryType = BalanceType.Debit,
                    Amount = salesReturn.SgstTotal, Narration = "Output SGST reversal"
                });
            if (salesReturn.IgstTotal > 0)
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.OutputIgstLedgerId!.Value, EntryType = BalanceType.Debit,
                    Amount = salesReturn.IgstTotal, Narration = "Output IGST reversal"
                });
            // The sign of RoundOff picks the side. For example, +0.40 debits 0.40 and −0.40
            // credits 0.40.
            if (salesReturn.RoundOff != 0)
            {
                if (salesReturn.RoundOff > 0)
                    entries.Add(new VoucherEntryInput
                    {
                        LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Debit,
                        Amount = salesReturn.RoundOff, Narration = "Round off"
                    });
                else
                    entries.Add(new VoucherEntryInput
                    {
                        LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Credit,
                        Amount = -salesReturn.RoundOff, Narration = "Round off"
                    });
            }

            // Godown precedence is the return's own godown, then the invoice's, then the company
            // default.
            var godownId = salesReturn.GodownId ?? originalInvoice.GodownId ?? company.DefaultGodownId;

            var totalCost = 0m;
            foreach (var item in items)
            {
                // Stock comes back at the cost the original sale carried, not at current cost. For
                // example, 12.345 per unit × 3 = 37.035, which rounds away from zero to 37.04.
                var originalCost = await valuation.GetOriginalSaleCostPerUnitAsync(
                    "sales_invoice", salesReturn.OriginalInvoiceId, item.ItemId, cancellationToken);
                var costValue = decimal.Round(originalCost * item.Qty, 2, MidpointRounding.AwayFromZero);
                // A cost layer is created only for a positive cost value; the stock-in movement
                // below happens for every item either way.
                if (costValue > 0)
                {
                    await valuation.CreateLayerAsync(new CreateLayerRequest
                    {
                        CompanyId = salesReturn.CompanyId, ItemId = item.ItemId, GodownId = godownId!.Value,
                        Qty = item.Qty, Rate = originalCost, TxnDate = salesReturn.ReturnDate,
                        SourceType = StockCostLayerSourceType.Return,
                        SourceReferenceType = "sales_return", SourceReferenceId = returnId,
                        UserId = userId
                    }, cancellationToken);
                    // totalCost adds up the rounded per-line values, so the ledger amount matches
                    // the sum of the line costs.
                    totalCost += costValue;
                }

                await stock.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.SalesReturn,
                    CompanyId = salesReturn.CompanyId, ItemId = item.ItemId, GodownId = godownId,
                    Qty = item.Qty, Rate = originalCost, ReferenceType = "sales_return", ReferenceId = returnId,
                    TxnDate = salesReturn.ReturnDate, UserId = userId
                }, cancellationToken);
            }

            // The Inventory and COGS ledgers are required only when some cost was found; the debit
            // and credit use the same amount, so this pair nets to zero.
            if (totalCost > 0)
            {
                if (company.InventoryLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG",
                        "No Inventory ledger is configured for this company.");
                if (company.CogsLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG",
                        "No COGS ledger is configured for this company.");
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.InventoryLedgerId.Value, EntryType = BalanceType.Debit,
                    Amount = totalCost, Narration = "Inventory — sales return"
                });
                entries.Add(new VoucherEntryInput
                {
                    LedgerId = company.CogsLedgerId.Value, EntryType = BalanceType.Credit,
                    Amount = totalCost, Narration = "COGS reversal — sales return"
                });
            }

            // The credit note is created and then posted in two calls; its ReferenceNumber carries
            // the original invoice number.
            var creditNote = await vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = salesReturn.CompanyId,
                FinancialYearId = salesReturn.FinancialYearId,
                BranchId = salesReturn.BranchId,
                VoucherTypeCode = "CREDIT_NOTE",
                VoucherDate = salesReturn.ReturnDate,
                Narration = $"Sales Return — {salesReturn.Reason}",
                ReferenceNumber = originalInvoice.InvoiceNumber,
                Entries = entries
            }, userId, cancellationToken);

            var posted = await vouchers.PostVoucherAsync(creditNote.Id, userId, cancellationToken);

            // After this the return counts as Posted in GetReturnedQtyAsync, and its number is the
            // posted credit note's voucher number.
            salesReturn.Status = VoucherStatus.Posted;
            salesReturn.ReturnNumber = posted.VoucherNumber;
            salesReturn.VoucherId = creditNote.Id;
            salesReturn.PostedBy = userId;
            salesReturn.PostedAt = DateTime.UtcNow;

            await dbContext.SaveChangesAsync(cancellationToken);
            await audit.LogAsync(userId, "post", "sales_return", returnId,
                newValues: new { return_number = posted.VoucherNumber },
                companyId: salesReturn.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new PostSalesReturnResult(returnId, posted.VoucherNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    // ------------------------------------------------------------------ cancel

    // Cancelling a posted return reverses the credit note and moves the returned
    // quantity back out of stock. It is rejected when the cost layers the return
    // created have since been touched.
    public async Task<CancelSalesReturnResult> CancelSalesReturnAsync(
        long returnId, long userId, string? reason, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction
            ? await dbContext.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // Takes the same row lock as posting, so a cancel and a post of one return cannot
            // interleave.
            var salesReturn = await dbContext.SalesReturns
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_sales_return WHERE id = {returnId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Sales return not found.");

            if (salesReturn.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE",
                    $"Only a posted return can be cancelled (current status: {salesReturn.Status.ToString().ToLowerInvariant()}).");

            await vouchers.AssertCompanyAndFyOpenAsync(
                salesReturn.CompanyId, salesReturn.FinancialYearId, cancellationToken);

            // The layer check comes before any reversal, so a refusal leaves the voucher, layers
            // and stock unchanged.
            await valuation.AssertLayersUntouchedAsync("sales_return", returnId, cancellationToken);

            var items = await dbContext.SalesReturnItems
                .Where(i => i.ReturnId == returnId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            var invoice = await dbContext.SalesInvoices
                .FirstAsync(i => i.Id == salesReturn.OriginalInvoiceId, cancellationToken);
            var company = await dbContext.Companies
                .FirstAsync(c => c.Id == salesReturn.CompanyId, cancellationToken);
            // The godown is chosen with the same precedence as at posting.
            var godownId = salesReturn.GodownId ?? invoice.GodownId ?? company.DefaultGodownId;

            // VoucherId was set when the return was posted, and only posted returns get this far.
            var reversal = await vouchers.CancelVoucherAsync(
                salesReturn.VoucherId!.Value, userId, reason ?? "Sales return cancelled", cancellationToken);

            await valuation.VoidLayersAsync("sales_return", returnId, cancellationToken);

            // The stock-out is dated with today's UTC date, not the return date. Its reference
            // type, "sales_return_cancel", differs from the "sales_return" used for the layers.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            foreach (var item in items)
            {
                // Each move is made with NegativeStockPolicy.Block. If the stock service throws
                // for any item, the catch rolls back an owned transaction.
                await stock.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.SalesReturn,
                    CompanyId = salesReturn.CompanyId, ItemId = item.ItemId, GodownId = godownId,
                    Qty = item.Qty, ReferenceType = "sales_return_cancel", ReferenceId = returnId,
                    TxnDate = today, UserId = userId
                }, NegativeStockPolicy.Block, cancellationToken);
            }

            // A Cancelled return is no longer counted by GetReturnedQtyAsync, so its quantity can
            // be returned again on a new return.
            salesReturn.Status = VoucherStatus.Cancelled;
            salesReturn.CancelledBy = userId;
            salesReturn.CancelledAt = DateTime.UtcNow;
            salesReturn.CancelReason = reason;

            await dbContext.SaveChangesAsync(cancellationToken);
            await audit.LogAsync(userId, "cancel", "sales_return", returnId,
                newValues: new { reversal = reversal.ReversalNumber }, reason: reason,
                companyId: salesReturn.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CancelSalesReturnResult(returnId, reversal.ReversalNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
    }

    // ------------------------------------------------------------- queries

    public async Task<SalesReturnWithItemsDto?> GetSalesReturnWithItemsAsync(
        long returnId, CancellationToken cancellationToken = default)
    {
        // Both joins are inner joins, so a return whose customer ledger or original invoice row is
        // missing gives null, the same as a missing return. The status is lower-cased.
        var head = await dbContext.SalesReturns
            .Where(r => r.Id == returnId)
            .Join(dbContext.Ledgers, r => r.CustomerLedgerId, l => l.Id, (r, l) => new { r, l })
            .Join(dbContext.SalesInvoices, x => x.r.OriginalInvoiceId, si => si.Id,
                (x, si) => new SalesReturnDto
                {
                    Id = x.r.Id,
                    ReturnNumber = x.r.ReturnNumber,
                    OriginalInvoiceId = x.r.OriginalInvoiceId,
                    OriginalInvoiceNumber = si.InvoiceNumber,
                    ReturnDate = x.r.ReturnDate,
                    CustomerName = x.l.Name,
                    Reason = x.r.Reason,
                    Status = x.r.Status.ToString().ToLower(),
                    TaxableTotal = x.r.TaxableTotal,
                    CgstTotal = x.r.CgstTotal,
                    SgstTotal = x.r.SgstTotal,
                    IgstTotal = x.r.IgstTotal,
                    GrandTotal = x.r.GrandTotal
                })
            .FirstOrDefaultAsync(cancellationToken);

        if (head is null) return null;

        // Inner joins with Items and Units leave out any line whose item or unit row is missing;
        // each row reuses the InvoiceLineSnapshot shape.
        var lineRows = await dbContext.SalesReturnItems
            .Where(sri => sri.ReturnId == returnId)
            .OrderBy(sri => sri.LineNo)
            .Join(dbContext.Items, sri => sri.ItemId, it => it.Id, (sri, it) => new { sri, it })
            .Join(dbContext.Units, x => x.sri.UnitId, u => u.Id,
                (x, u) => new InvoiceLineSnapshot(
                    x.sri.ItemId,
                    x.it.Name,
                    x.it.Code,
                    u.ShortName,
                    x.sri.Qty,
                    x.sri.Rate,
                    x.sri.TaxableValue,
                    x.sri.LineTotal))
            .ToListAsync(cancellationToken);

        return new SalesReturnWithItemsDto(head, lineRows);
    }

    public async Task<IReadOnlyList<SalesReturnDto>> ListSalesReturnsAsync(
        long companyId, long financialYearId, string? status = null,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.SalesReturns
            .Where(r => r.CompanyId == companyId && r.FinancialYearId == financialYearId);
        // A null status means no status filter.
        if (status is not null)
        {
            // Parsing ignores case, and a status that is not a VoucherStatus name throws
            // ArgumentException instead of giving an empty list.
            var parsedStatus = Enum.Parse<VoucherStatus>(status, true);
            query = query.Where(r => r.Status == parsedStatus);
        }

        // At most 200 returns are taken, newest Id first, before the joins; a return without a
        // matching ledger or invoice is then dropped, so fewer rows can come back.
        return await query
            .OrderByDescending(r => r.Id)
            .Take(200)
            .Join(dbContext.Ledgers, r => r.CustomerLedgerId, l => l.Id, (r, l) => new { r, l })
            .Join(dbContext.SalesInvoices, x => x.r.OriginalInvoiceId, si => si.Id,
                (x, si) => new SalesReturnDto
                {
                    Id = x.r.Id,
                    ReturnNumber = x.r.ReturnNumber,
                    OriginalInvoiceId = x.r.OriginalInvoiceId,
                    OriginalInvoiceNumber = si.InvoiceNumber,
                    ReturnDate = x.r.ReturnDate,
                    CustomerName = x.l.Name,
                    Reason = x.r.Reason,
                    Status = x.r.Status.ToString().ToLower(),
                    TaxableTotal = x.r.TaxableTotal,
                    CgstTotal = x.r.CgstTotal,
                    SgstTotal = x.r.SgstTotal,
                    IgstTotal = x.r.IgstTotal,
                    GrandTotal = x.r.GrandTotal
                })
            .ToListAsync(cancellationToken);
    }

    // ------------------------------------------------------------- shared helpers

    // Resolves the submitted return lines against the original invoice's lines.
    // A line may be partial (qty less than invoiced), but the sum of this qty plus
    // quantities already returned on posted returns of the same invoice item
    // cannot exceed the invoiced quantity.
    private sealed record ReturnLine(
        long ItemId, long UnitId, string HsnSac, decimal Qty, decimal Rate, decimal Discount, GstRate? GstRate);

    private async Task<List<ReturnLine>> LoadReturnLinesAsync(
        long originalInvoiceId, IReadOnlyList<ReturnLineInput> rawLines, CancellationToken cancellationToken)
    {
        // An empty request is rejected before any database read.
        if (rawLines.Count == 0)
            throw new AccountingException("INVALID_RETURN", "A return needs at least one item line.");

        // For example, invoice lines of 4 at 100 and 6 at 110 for one item become Qty 10 and Rate
        // (400 + 660) / 10 = 106, with their discounts summed. Unit, HSN/SAC and GST rate are
        // taken from the first of those lines.
        var originalLines = await dbContext.SalesInvoiceItems
            .Where(i => i.InvoiceId == originalInvoiceId)
            .ToListAsync(cancellationToken);

        // Lines are matched by item, so an item on several invoice lines (say at two rates) counts
        // as one line: their quantities and discounts added, priced at their average rate.
        var byItem = originalLines.GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Count() == 1 ? g.First() : new SalesInvoiceItem
        {
            ItemId = g.Key, UnitId = g.First().UnitId, HsnSac = g.First().HsnSac, GstRateId = g.First().GstRateId,
            Qty = g.Sum(i => i.Qty), Rate = g.Sum(i => i.Qty * i.Rate) / g.Sum(i => i.Qty), DiscountAmount = g.Sum(i => i.DiscountAmount),
        });
        var lines = new List<ReturnLine>(rawLines.Count);
        // Keeps the quantity already claimed by earlier lines of this same request, so two request
        // lines for one item cannot together go past what remains.
        var requestedByItem = new Dictionary<long, decimal>();

        foreach (var raw in rawLines)
        {
            if (raw.Qty <= 0)
                throw new AccountingException("INVALID_RETURN", $"Item #{raw.ItemId}: quantity must be greater than zero.");

            if (!byItem.TryGetValue(raw.ItemId, out var original))
                throw new AccountingException("INVALID_RETURN", $"Item #{raw.ItemId} was not on the original invoice.");

            // Quantity already returned on posted returns of this item.
            var alreadyReturned = await GetReturnedQtyAsync(originalInvoiceId, original.ItemId, cancellationToken);

            // For example, invoiced 10, 3 on posted returns and 5 on an earlier line: remaining is
            // 2, so a line for 3 throws. The message does not include the quantity from earlier
            // lines.
            requestedByItem.TryGetValue(original.ItemId, out var requestedEarlier);
            var remaining = original.Qty - alreadyReturned - requestedEarlier;
            if (raw.Qty > remaining)
                throw new AccountingException("OVER_RETURN",
                    $"Item #{raw.ItemId}: only {remaining:F3} remains returnable (invoiced {original.Qty:F3}, already returned {alreadyReturned:F3}).");
            requestedByItem[original.ItemId] = requestedEarlier + raw.Qty;

            GstRate? gstRate = null;
            // The GST rate is null when the invoice line has no GstRateId or when no matching row
            // is found.
            if (original.GstRateId is { } rateId)
                gstRate = await dbContext.GstRates.FirstOrDefaultAsync(g => g.Id == rateId, cancellationToken);

            // Unit, HSN/SAC, rate and GST rate are copied from the invoice line; only the quantity
            // comes from the request. The invoice line's discount is shared in proportion to it.
            var discount = decimal.Round(original.DiscountAmount * raw.Qty / original.Qty, 2, MidpointRounding.AwayFromZero);
            // For example, a discount of 50.00 over 10 units gives 15.00 for a return of 3. Each
            // line is rounded on its own, so returning 1 of 3 units three times against a discount
            // of 10.00 gives 3.33 × 3 = 9.99.
            lines.Add(new ReturnLine(original.ItemId, original.UnitId, original.HsnSac, raw.Qty, original.Rate, discount, gstRate));
        }

        return lines;
    }

    private async Task<decimal> GetReturnedQtyAsync(
        long originalInvoiceId, long itemId, CancellationToken cancellationToken)
    {
        // Adds up this item's quantity across Posted returns of the invoice; drafts and cancelled
        // returns are left out. The nullable sum gives null when there are no rows, which becomes
        // 0.
        return await dbContext.SalesReturnItems
            .Where(sri => sri.ItemId == itemId)
            .Join(dbContext.SalesReturns.Where(sr => sr.OriginalInvoiceId == originalInvoiceId
                                                  && sr.Status == VoucherStatus.Posted),
                sri => sri.ReturnId, sr => sr.Id, (sri, sr) => sri.Qty)
            .SumAsync(q => (decimal?)q, cancellationToken) ?? 0m;
    }
}
