/*
 * Records supplier purchase invoices through three stages and reads them back. Creating stores a
 * draft header and its lines with GST totals. Posting turns the draft into a purchase voucher, an
 * optional payment voucher, stock receipts and cost layers. Cancelling reverses those vouchers,
 * voids the layers and moves the stock back out. Each write method joins an ambient database
 * transaction if one exists, and otherwise opens and owns its own, rolling it back on any
 * exception. The Status checks require the calls in order: post only accepts Draft, and cancel
 * only accepts Posted.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// See <see cref="IPurchaseInvoiceService"/>.
/// </summary>
public sealed class PurchaseInvoiceService : IPurchaseInvoiceService
{
    /// <summary>
    /// Shared by every method; all reads, locks and writes in one call run on this context, so they
    /// fall inside the same transaction.
    /// </summary>
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _vouchers;
    private readonly IStockService _stock;
    private readonly IValuationService _valuation;
    private readonly IAuditService _audit;

    public PurchaseInvoiceService(
        FinanceDbContext dbContext,
        IVoucherService vouchers,
        IStockService stock,
        IValuationService valuation,
        IAuditService audit)
    {
        _db = dbContext;
        _vouchers = vouchers;
        _stock = stock;
        _valuation = valuation;
        _audit = audit;
    }

    /// <summary>
    /// Validates the request and prices each line, then computes GST totals. It inserts the header
    /// first to obtain its Id, then inserts the item rows and writes an audit entry, all in one
    /// transaction. A request whose idempotency key already exists for the company returns that
    /// invoice's Id with Replayed set to true, and writes nothing.
    /// </summary>
    public async Task<CreatePurchaseInvoiceResult> CreatePurchaseInvoiceAsync(
        CreatePurchaseInvoiceRequest request,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // Stays null when a caller already has a transaction open, so the commit and rollback
        // calls below are skipped and the outer caller decides the outcome.
        await using var transaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // Idempotency short-circuit before any writes.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                // Keys are matched per company, so the same key under another company does not
                // replay. A null or empty key skips the lookup entirely.
                var existingId = await _db.PurchaseInvoices
                    .Where(i => i.CompanyId == request.CompanyId && i.IdempotencyKey == request.IdempotencyKey)
                    .Select(i => (long?)i.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId.HasValue)
                {
                    // Ends the transaction this method opened, even though nothing was written,
                    // before returning the existing Id.
                    if (transaction is not null) await transaction.CommitAsync(cancellationToken);
                    return new CreatePurchaseInvoiceResult(existingId.Value, Replayed: true);
                }
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);

            var company = await _db.Companies.FirstAsync(c => c.Id == request.CompanyId, cancellationToken);
            // A ledger that does not exist and a ledger owned by another company both fail with
            // the same INVALID_LEDGER error.
            var supplier = await _db.Ledgers.FirstOrDefaultAsync(l => l.Id == request.SupplierLedgerId && l.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new AccountingException("INVALID_LEDGER", "Supplier ledger not found for this company.");
            if (!supplier.IsActive) throw new AccountingException("INVALID_LEDGER", "This supplier is disabled.");

            // Returns priced lines in request order. The loop below pairs them by index with the
            // calculator's per-line results.
            var lines = await LoadAndPriceLinesAsync(request.CompanyId, request.Lines, cancellationToken);

            var gstInputs = lines.Select(l => new GstLineInput(l.ItemId, l.Qty, l.Rate, l.DiscountAmount, l.GstRate)).ToList();
            // The company and supplier state codes decide whether the invoice is interstate. The
            // header uses that flag to choose the place of supply: the supplier's state when
            // interstate, the company's state otherwise.
            InvoiceTotals totals = GstCalculator.ComputeInvoiceTotals(gstInputs, company.StateCode, supplier.StateCode);

            var dueDate = await ResolveDueDateAsync(request.CompanyId, request.InvoiceDate, request.PaymentTermId, request.DueDate, cancellationToken);

            var invoice = new PurchaseInvoice
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                BranchId = request.BranchId,
                SupplierInvoiceNumber = request.SupplierInvoiceNumber,
                InvoiceDate = request.InvoiceDate,
                SupplierLedgerId = request.SupplierLedgerId,
                SupplierGstin = supplier.Gstin,
                PlaceOfSupplyStateCode = totals.Interstate ? supplier.StateCode : company.StateCode,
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
                Narration = request.Narration,
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            };

            // The header is saved on its own so that invoice.Id is populated before the item rows
            // reference it as InvoiceId.
            _db.PurchaseInvoices.Add(invoice);
            try
            {
                // Any DbUpdateException from this insert is rethrown as a DUPLICATE
                // AccountingException. The outer catch then rolls back.
                await _db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                throw new AccountingException("DUPLICATE", "This supplier invoice number has already been recorded for this supplier.");
            }

            // Pairs totals.Items[i] with lines[i] by position, so both lists must hold the same
            // lines in the same order. LineNo is 1-based: the third line is stored as 3.
            for (var i = 0; i < totals.Items.Count; i++)
            {
                var priced = lines[i];
                GstLineResult item = totals.Items[i];
                _db.PurchaseInvoiceItems.Add(new PurchaseInvoiceItem
                {
                    InvoiceId = invoice.Id,
                    LineNo = i + 1,
                    ItemId = item.ItemId,
                    HsnSac = priced.HsnSac,
                    Qty = item.Qty,
                    UnitId = priced.UnitId,
                    Rate = item.Rate,
                    DiscountAmount = item.DiscountAmount,
                    TaxableValue = item.TaxableValue,
                    GstRateId = item.GstRateId,
                    CgstRate = item.CgstRate,
                    SgstRate = item.SgstRate,
                    IgstRate = item.IgstRate,
                    CgstAmount = item.CgstAmount,
                    SgstAmount = item.SgstAmount,
                    IgstAmount = item.IgstAmount,
                    LineTotal = item.LineTotal,
                });
            }
            // Inserts all item rows in a single save, after the header already exists.
            await _db.SaveChangesAsync(cancellationToken);

            // Logged before the commit, so if LogAsync throws, the catch below rolls back the
            // invoice and its items.
            await _audit.LogAsync(userId, "create", "purchase_invoice", invoice.Id,
                companyId: request.CompanyId, cancellationToken: cancellationToken);

            if (transaction is not null) await transaction.CommitAsync(cancellationToken);
            return new CreatePurchaseInvoiceResult(invoice.Id, Replayed: false);
        }
        catch
        {
            // Rolls back only a transaction this method owns. The rethrow keeps the original
            // exception for the caller.
            if (transaction is not null) await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Locks the draft and checks that every needed ledger is configured. It then creates and posts
    /// a purchase voucher and, when an amount is paid, a payment voucher. Next it receives stock
    /// and creates a cost layer per line, and finally marks the invoice Posted with the purchase
    /// voucher's number as InvoiceNumber.
    /// </summary>
    public async Task<PostPurchaseInvoiceResult> PostPurchaseInvoiceAsync(
        long invoiceId,
        long userId,
        PostPurchaseInvoiceOptions options,
        CancellationToken cancellationToken = default)
    {
        await using var transaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // FOR UPDATE locks the row for the rest of the transaction. A concurrent post of the
            // same invoice waits here, then reads Posted and fails the draft check. The
            // interpolated id is sent as a parameter.
            var invoice = await _db.PurchaseInvoices
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_purchase_invoice WHERE id = {invoiceId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Purchase invoice not found.");

            if (invoice.Status != VoucherStatus.Draft)
                throw new AccountingException("INVALID_STATE", $"Only a draft invoice can be posted (current status: {invoice.Status.ToString().ToLowerInvariant()}).");

            await _vouchers.AssertCompanyAndFyOpenAsync(invoice.CompanyId, invoice.FinancialYearId, cancellationToken);

            var company = await _db.Companies.FirstAsync(c => c.Id == invoice.CompanyId, cancellationToken);
            var lines = await _db.PurchaseInvoiceItems.Where(i => i.InvoiceId == invoiceId).OrderBy(i => i.LineNo).ToListAsync(cancellationToken);

            // All ledger settings are checked before any voucher is created. Tax ledgers are
            // required only when the matching total is above zero, and the round-off ledger only
            // when RoundOff is nonzero.
            if (company.PurchaseLedgerId is null) throw new AccountingException("MISSING_LEDGER_CONFIG", "No Purchase ledger is configured for this company (Setup → Ledger configuration).");
            if (invoice.CgstTotal > 0 && company.InputCgstLedgerId is null) throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input CGST ledger is configured.");
            if (invoice.SgstTotal > 0 && company.InputSgstLedgerId is null) throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input SGST ledger is configured.");
            if (invoice.IgstTotal > 0 && company.InputIgstLedgerId is null) throw new AccountingException("MISSING_LEDGER_CONFIG", "No Input IGST ledger is configured.");
            if (invoice.RoundOff != 0 && company.RoundOffLedgerId is null) throw new AccountingException("MISSING_LEDGER_CONFIG", "No Round Off ledger is configured.");

            // The supplier is credited with GrandTotal and the components are debited. The entries
            // balance only when GrandTotal equals TaxableTotal plus the three tax totals plus
            // RoundOff. For example, 1000 + 90 + 90 − 0.20 = 1179.80, with 0.20 credited to round
            // off.
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = invoice.SupplierLedgerId, EntryType = BalanceType.Credit, Amount = invoice.GrandTotal, Narration = "Purchase Invoice" },
            };
            // Components that are zero add no entry. The null-forgiving accesses rely on the
            // configuration checks above.
            if (invoice.TaxableTotal > 0) entries.Add(new VoucherEntryInput { LedgerId = company.PurchaseLedgerId.Value, EntryType = BalanceType.Debit, Amount = invoice.TaxableTotal, Narration = "Purchase" });
            if (invoice.CgstTotal > 0) entries.Add(new VoucherEntryInput { LedgerId = company.InputCgstLedgerId!.Value, EntryType = BalanceType.Debit, Amount = invoice.CgstTotal, Narration = "Input CGST" });
            if (invoice.SgstTotal > 0) entries.Add(new VoucherEntryInput { LedgerId = company.InputSgstLedgerId!.Value, EntryType = BalanceType.Debit, Amount = invoice.SgstTotal, Narration = "Input SGST" });
            if (invoice.IgstTotal > 0) entries.Add(new VoucherEntryInput { LedgerId = company.InputIgstLedgerId!.Value, EntryType = BalanceType.Debit, Amount = invoice.IgstTotal, Narration = "Input IGST" });
            if (invoice.RoundOff != 0)
            {
                // A negative RoundOff becomes a credit for its absolute value: −0.30 is posted as
                // a 0.30 credit, so every entry amount stays positive.
                entries.Add(invoice.RoundOff > 0
                    ? new VoucherEntryInput { LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Debit, Amount = invoice.RoundOff, Narration = "Round off" }
                    : new VoucherEntryInput { LedgerId = company.RoundOffLedgerId!.Value, EntryType = BalanceType.Credit, Amount = -invoice.RoundOff, Narration = "Round off" });
            }

            // With no narration, the interpolation yields "Purchase Invoice — " and Trim drops the
            // trailing space.
            var purchaseVoucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = invoice.CompanyId,
                FinancialYearId = invoice.FinancialYearId,
                BranchId = invoice.BranchId,
                VoucherTypeCode = "PURCHASE",
                VoucherDate = invoice.InvoiceDate,
                Narration = $"Purchase Invoice — {invoice.Narration}".Trim(),
                ReferenceNumber = invoice.SupplierInvoiceNumber,
                Entries = entries,
            }, userId, cancellationToken);
            // The number returned by posting becomes the invoice's InvoiceNumber further down.
            var purchaseResult = await _vouchers.PostVoucherAsync(purchaseVoucher.Id, userId, cancellationToken);

            long? paymentVoucherId = null;
            // Only a positive amount creates a payment voucher. Zero or a negative value skips it,
            // and the value is still stored as AmountPaid.
            decimal amountPaid = options.AmountPaid;
            if (amountPaid > 0)
            {
                if (options.PaymentLedgerId is null)
                    throw new AccountingException("INVALID_INVOICE", "Amount paid requires a Cash/Bank ledger.");
                // Partial payment is allowed. Paying 500 against 1179.80 leaves 679.80 of the
                // supplier credit unsettled by these two vouchers.
                if (amountPaid > invoice.GrandTotal)
                    throw new AccountingException("INVALID_INVOICE", "Amount paid cannot exceed the invoice total.");

                // Debits the supplier and credits the chosen cash or bank ledger for the same
                // amount, dated on the invoice date.
                var paymentVoucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
                {
                    CompanyId = invoice.CompanyId,
                    FinancialYearId = invoice.FinancialYearId,
                    BranchId = invoice.BranchId,
                    VoucherTypeCode = "PAYMENT",
                    VoucherDate = invoice.InvoiceDate,
                    Narration = "Payment against Purchase Invoice",
                    Entries =
                    [
                        new VoucherEntryInput { LedgerId = invoice.SupplierLedgerId, EntryType = BalanceType.Debit, Amount = amountPaid, Narration = "Against invoice" },
                        new VoucherEntryInput { LedgerId = options.PaymentLedgerId.Value, EntryType = BalanceType.Credit, Amount = amountPaid, Narration = "Against invoice" },
                    ],
                }, userId, cancellationToken);
                await _vouchers.PostVoucherAsync(paymentVoucher.Id, userId, cancellationToken);
                paymentVoucherId = paymentVoucher.Id;
            }

            // Each line is received at its entered Rate, not its discounted taxable value. The
            // stock movement and cost layer both point back to this invoice through the
            // "purchase_invoice" reference.
            foreach (var line in lines)
            {
                await _stock.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.PurchaseInvoice,
                    CompanyId = invoice.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId,
                    Qty = line.Qty,
                    Rate = line.Rate,
                    ReferenceType = "purchase_invoice",
                    ReferenceId = invoiceId,
                    TxnDate = invoice.InvoiceDate,
                    UserId = userId,
                }, cancellationToken);

                await _valuation.CreateLayerAsync(new CreateLayerRequest
                {
                    CompanyId = invoice.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId!.Value,
                    Qty = line.Qty,
                    Rate = line.Rate,
                    TxnDate = invoice.InvoiceDate,
                    SourceType = StockCostLayerSourceType.PurchaseInvoice,
                    SourceReferenceType = "purchase_invoice",
                    SourceReferenceId = invoiceId,
                    UserId = userId,
                }, cancellationToken);
            }

            // The header is updated last, so it only reads Posted once the vouchers, stock and
            // layers have all succeeded in this transaction.
            invoice.Status = VoucherStatus.Posted;
            invoice.InvoiceNumber = purchaseResult.VoucherNumber;
            invoice.VoucherId = purchaseVoucher.Id;
            invoice.PaymentVoucherId = paymentVoucherId;
            invoice.AmountPaid = amountPaid;
            invoice.PaymentLedgerId = options.PaymentLedgerId;
            invoice.PostedBy = userId;
            invoice.PostedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "purchase_invoice", invoiceId,
                newValues: new { purchaseResult.VoucherNumber }, companyId: invoice.CompanyId, cancellationToken: cancellationToken);

            if (transaction is not null) await transaction.CommitAsync(cancellationToken);
            return new PostPurchaseInvoiceResult(invoiceId, purchaseResult.VoucherNumber);
        }
        catch
        {
            if (transaction is not null) await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Reverses a posted invoice under a row lock. The cost layers are checked first. Then the
    /// payment voucher (if any) and the purchase voucher are cancelled, the layers are voided, each
    /// line's stock is moved out, and the invoice is marked Cancelled.
    /// </summary>
    public async Task<CancelPurchaseInvoiceResult> CancelPurchaseInvoiceAsync(
        long invoiceId,
        long userId,
        string? reason,
        CancellationToken cancellationToken = default)
    {
        await using var transaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // Same row lock as posting, so a cancel and a post of one invoice cannot interleave.
            var invoice = await _db.PurchaseInvoices
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_purchase_invoice WHERE id = {invoiceId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Purchase invoice not found.");

            if (invoice.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE", $"Only a posted invoice can be cancelled (current status: {invoice.Status.ToString().ToLowerInvariant()}).");

            await _vouchers.AssertCompanyAndFyOpenAsync(invoice.CompanyId, invoice.FinancialYearId, cancellationToken);
            // Checked before any reversal, so a refusal here stops the cancel before any voucher
            // or stock change.
            await _valuation.AssertLayersUntouchedAsync("purchase_invoice", invoiceId, cancellationToken);

            var lines = await _db.PurchaseInvoiceItems.Where(i => i.InvoiceId == invoiceId).OrderBy(i => i.LineNo).ToListAsync(cancellationToken);
            var company = await _db.Companies.FirstAsync(c => c.Id == invoice.CompanyId, cancellationToken);

            // The payment voucher is cancelled before the purchase voucher. Its default reason
            // embeds the posted InvoiceNumber.
            if (invoice.PaymentVoucherId.HasValue)
                await _vouchers.CancelVoucherAsync(invoice.PaymentVoucherId.Value, userId, reason ?? $"Purchase Invoice {invoice.InvoiceNumber} cancelled", cancellationToken);

            // VoucherId is set during posting, so a Posted invoice is expected to have one.
            var reversal = await _vouchers.CancelVoucherAsync(invoice.VoucherId!.Value, userId, reason ?? "Purchase invoice cancelled", cancellationToken);

            // The voided layers are the ones created during posting under the same
            // "purchase_invoice" reference and invoice Id.
            await _valuation.VoidLayersAsync("purchase_invoice", invoiceId, cancellationToken);

            // Outbound movements are dated on the current UTC date, not on the original invoice
            // date.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            foreach (var line in lines)
            {
                // Uses NegativeStockPolicy.Block, unlike the inbound moves made while posting. It
                // is tagged "purchase_invoice_cancel" so it stays distinct from the receipt.
                await _stock.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.PurchaseReturn,
                    CompanyId = invoice.CompanyId,
                    ItemId = line.ItemId,
                    GodownId = invoice.GodownId ?? company.DefaultGodownId,
                    Qty = line.Qty,
                    Rate = line.Rate,
                    ReferenceType = "purchase_invoice_cancel",
                    ReferenceId = invoiceId,
                    TxnDate = today,
                    UserId = userId,
                }, NegativeStockPolicy.Block, cancellationToken);
            }

            // CancelReason keeps the caller's value, which may be null, even though the vouchers
            // received default text.
            invoice.Status = VoucherStatus.Cancelled;
            invoice.CancelledBy = userId;
            invoice.CancelledAt = DateTime.UtcNow;
            invoice.CancelReason = reason;
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "cancel", "purchase_invoice", invoiceId,
                newValues: new { reversal.ReversalNumber }, reason: reason,
                companyId: invoice.CompanyId, cancellationToken: cancellationToken);

            if (transaction is not null) await transaction.CommitAsync(cancellationToken);
            return new CancelPurchaseInvoiceResult(invoiceId, reversal.ReversalNumber);
        }
        catch
        {
            if (transaction is not null) await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no invoice has the Id, or when its supplier ledger row is missing, because
    /// the header uses an inner join. Line rows whose item or unit is missing are dropped by the
    /// inner joins.
    /// </summary>
    public async Task<PurchaseInvoiceWithItemsDto?> GetPurchaseInvoiceWithItemsAsync(long invoiceId, CancellationToken cancellationToken = default)
    {
        var header = await _db.PurchaseInvoices
            .Where(i => i.Id == invoiceId)
            .Join(_db.Ledgers, i => i.SupplierLedgerId, l => l.Id, (i, l) => new PurchaseInvoiceDto
            {
                Id = i.Id,
                InvoiceNumber = i.InvoiceNumber,
                SupplierInvoiceNumber = i.SupplierInvoiceNumber,
                InvoiceDate = i.InvoiceDate,
                SupplierLedgerId = i.SupplierLedgerId,
                SupplierName = l.Name,
                SupplierCode = l.Code,
                Status = i.Status.ToString().ToLower(),
                Subtotal = i.Subtotal,
                DiscountTotal = i.DiscountTotal,
                TaxableTotal = i.TaxableTotal,
                CgstTotal = i.CgstTotal,
                SgstTotal = i.SgstTotal,
                IgstTotal = i.IgstTotal,
                RoundOff = i.RoundOff,
                GrandTotal = i.GrandTotal,
                AmountPaid = i.AmountPaid,
                Narration = i.Narration,
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (header is null) return null;

        var lines = await _db.PurchaseInvoiceItems
            .Where(pi => pi.InvoiceId == invoiceId)
            .OrderBy(pi => pi.LineNo)
            .Join(_db.Items, pi => pi.ItemId, it => it.Id, (pi, it) => new { pi, it })
            .Join(_db.Units, x => x.pi.UnitId, u => u.Id, (x, u) => new PurchaseInvoiceItemDto
            {
                ItemId = x.pi.ItemId,
                ItemName = x.it.Name,
                ItemCode = x.it.Code,
                UnitShortName = u.ShortName,
                Qty = x.pi.Qty,
                Rate = x.pi.Rate,
                DiscountAmount = x.pi.DiscountAmount,
                TaxableValue = x.pi.TaxableValue,
                CgstAmount = x.pi.CgstAmount,
                SgstAmount = x.pi.SgstAmount,
                IgstAmount = x.pi.IgstAmount,
                LineTotal = x.pi.LineTotal,
            })
            .ToListAsync(cancellationToken);

        return new PurchaseInvoiceWithItemsDto(header, lines);
    }

    /// <summary>
    /// Returns at most 200 invoices for one company and financial year, newest Id first, optionally
    /// filtered by status.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseInvoiceDto>> ListPurchaseInvoicesAsync(long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default)
    {
        var query = _db.PurchaseInvoices.Where(i => i.CompanyId == companyId && i.FinancialYearId == financialYearId);
        if (status is not null)
        {
            // Parsing ignores case; an unknown name makes Enum.Parse throw ArgumentException.
            var parsedStatus = Enum.Parse<VoucherStatus>(status, ignoreCase: true);
            query = query.Where(i => i.Status == parsedStatus);
        }
        return await query
            .Join(_db.Ledgers, i => i.SupplierLedgerId, l => l.Id, (i, l) => new { i, l })
            .OrderByDescending(x => x.i.Id)
            .Take(200)
            .Select(x => new PurchaseInvoiceDto
            {
                Id = x.i.Id,
                InvoiceNumber = x.i.InvoiceNumber,
                SupplierInvoiceNumber = x.i.SupplierInvoiceNumber,
                InvoiceDate = x.i.InvoiceDate,
                SupplierLedgerId = x.i.SupplierLedgerId,
                SupplierName = x.l.Name,
                SupplierCode = x.l.Code,
                Status = x.i.Status.ToString().ToLower(),
                Subtotal = x.i.Subtotal,
                DiscountTotal = x.i.DiscountTotal,
                TaxableTotal = x.i.TaxableTotal,
                CgstTotal = x.i.CgstTotal,
                SgstTotal = x.i.SgstTotal,
                IgstTotal = x.i.IgstTotal,
                RoundOff = x.i.RoundOff,
                GrandTotal = x.i.GrandTotal,
                AmountPaid = x.i.AmountPaid,
                Narration = x.i.Narration,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Rejects an empty line list, a quantity of zero or less, a negative rate, and items that are
    /// missing, belong to another company or are inactive. The item and its GST rate are loaded
    /// with separate queries per line. A zero rate is accepted, and DiscountAmount passes through
    /// unchecked.
    /// </summary>
    private async Task<List<PricedLine>> LoadAndPriceLinesAsync(long companyId, IReadOnlyList<InvoiceLineInput> rawLines, CancellationToken cancellationToken)
    {
        if (rawLines.Count == 0) throw new AccountingException("INVALID_INVOICE", "An invoice needs at least one item line.");

        var lines = new List<PricedLine>(rawLines.Count);
        foreach (var raw in rawLines)
        {
            if (raw.Qty <= 0) throw new AccountingException("INVALID_INVOICE", $"Item #{raw.ItemId}: quantity must be greater than zero.");
            if (raw.Rate < 0) throw new AccountingException("INVALID_INVOICE", $"Item #{raw.ItemId}: rate cannot be negative.");

            var item = await _db.Items.FirstOrDefaultAsync(i => i.Id == raw.ItemId && i.CompanyId == companyId, cancellationToken)
                ?? throw new AccountingException("INVALID_ITEM", $"Item #{raw.ItemId} does not belong to this company.");
            if (!item.IsActive) throw new AccountingException("INVALID_ITEM", $"Item \"{item.Name}\" is disabled and cannot be sold/purchased.");

            GstRate? gstRate = null;
            // GstRate stays null when the item has no rate or the rate row is not found. The
            // calculator receives that null.
            if (item.GstRateId.HasValue)
                gstRate = await _db.GstRates.FirstOrDefaultAsync(g => g.Id == item.GstRateId, cancellationToken);

            lines.Add(new PricedLine(item.Id, item.UnitId, item.HsnSac, raw.Qty, raw.Rate, raw.DiscountAmount, gstRate));
        }
        return lines;
    }

    /// <summary>
    /// An explicit due date always wins. Without one, the payment term's days are added to the
    /// invoice date: a 30-day term gives the invoice date plus 30. A missing term, or a term owned
    /// by another company, yields null.
    /// </summary>
    private async Task<DateOnly?> ResolveDueDateAsync(long companyId, DateOnly invoiceDate, long? paymentTermId, DateOnly? explicitDueDate, CancellationToken cancellationToken)
    {
        if (explicitDueDate.HasValue || paymentTermId is null) return explicitDueDate;
        var days = await _db.PaymentTerms.Where(p => p.Id == paymentTermId && p.CompanyId == companyId).Select(p => (short?)p.Days).FirstOrDefaultAsync(cancellationToken);
        return days.HasValue ? invoiceDate.AddDays(days.Value) : null;
    }

    /// <summary>
    /// Joins the requested qty, rate and discount with the item's unit, HSN/SAC code and GST rate
    /// entity. Item rows later take UnitId and HsnSac from this record.
    /// </summary>
    private sealed record PricedLine(long ItemId, long UnitId, string HsnSac, decimal Qty, decimal Rate, decimal DiscountAmount, GstRate? GstRate);
}
