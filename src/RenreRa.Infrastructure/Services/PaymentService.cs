/*
 * Manages supplier payments through a draft, posted, cancelled or bounced life cycle, with a
 * separate clearing step for post-dated cheques. CreatePaymentAsync stores a draft and its invoice
 * allocations. PostPaymentAsync turns a draft into a posted PAYMENT voucher through the voucher
 * service, optionally deducts TDS through the statutory service, and records an issued cheque when
 * a cheque number exists. Cancel and bounce reverse the voucher or vouchers of a posted payment,
 * and ClearChequePaymentAsync moves a PDC balance to a bank ledger with a CONTRA voucher. Each
 * write method opens its own database transaction only when none is active, and post, cancel,
 * bounce and clear lock the payment or cheque row with SELECT ... FOR UPDATE before changing its
 * state.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Keeps no state between calls apart from the injected services; all shared state lives in the
/// database rows reached through the DbContext and in the context's current transaction.
/// </summary>
public sealed class PaymentService : IPaymentService
{
    /// <summary>
    /// The context whose Database.CurrentTransaction each write method checks; SaveChangesAsync on
    /// it persists the changes to tracked entities loaded through it, such as the locked payment
    /// and cheque rows.
    /// </summary>
    private readonly FinanceDbContext _dbContext;
    /// <summary>
    /// Creates, posts and cancels vouchers and checks that the company and financial year are open;
    /// every ledger effect of a payment goes through this service.
    /// </summary>
    private readonly IVoucherService _vouchers;
    /// <summary>
    /// Supplies the live outstanding amount, status and supplier of a purchase invoice, read when a
    /// draft is created and again when it is posted.
    /// </summary>
    private readonly IOutstandingService _outstanding;
    /// <summary>
    /// Calculates TDS for a payment and records the deduction once the payment voucher is posted.
    /// </summary>
    private readonly IStatutoryService _statutory;
    /// <summary>
    /// Receives one audit entry per successful operation, logged just before the commit.
    /// </summary>
    private readonly IAuditService _audit;

    public PaymentService(FinanceDbContext dbContext, IVoucherService vouchers, IOutstandingService outstanding,
        IStatutoryService statutory, IAuditService audit)
    {
        _dbContext = dbContext; _vouchers = vouchers; _outstanding = outstanding; _statutory = statutory; _audit = audit;
    }

    // --- create / post / cancel / bounce / clear ---

    public async Task<CreatePaymentResult> CreatePaymentAsync(
        CreatePaymentRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // A PDC needs a cheque number here, and any cheque number needs a cheque date, since
        // PostPaymentAsync reads ChequeDate.Value whenever a cheque number is present.
        if (request.Amount <= 0) throw new AccountingException("INVALID_PAYMENT", "Amount must be greater than zero.");
        if (request.IsPdc && string.IsNullOrWhiteSpace(request.ChequeNumber))
            throw new AccountingException("INVALID_PAYMENT", "A post-dated cheque requires a cheque number and date.");
        if (!string.IsNullOrEmpty(request.ChequeNumber) && request.ChequeDate is null)
            throw new AccountingException("INVALID_PAYMENT", "A cheque requires a cheque number and date.");

        // When a caller already has a transaction open, this method joins it and neither commits
        // nor rolls back, leaving that to the caller; otherwise it begins one, and the using
        // declaration disposes it on every exit path. The same pattern repeats in each write
        // method below.
        var ownsTransaction = _dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction ? await _dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // With a key, a repeat request for the same company and key returns the stored
            // payment's id instead of creating a second draft. The repeat's amount, supplier and
            // allocations are not compared with the stored ones. A null or empty key skips the
            // lookup.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                var existingId = await _dbContext.Payments
                    .Where(p => p.CompanyId == request.CompanyId && p.IdempotencyKey == request.IdempotencyKey)
                    .Select(p => (long?)p.Id).FirstOrDefaultAsync(cancellationToken);
                if (existingId is not null)
                {
                    // Nothing has been written yet, so committing here only ends the transaction
                    // before the early return.
                    if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
                    return new CreatePaymentResult(existingId.Value, WasDuplicate: true);
                }
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);
            // The ledger must belong to the request's company, and an inactive ledger gets the
            // same error as a missing one. All checks run before any insert, so a failure here
            // leaves nothing written.
            var supplier = await _dbContext.Ledgers.FirstOrDefaultAsync(l => l.Id == request.SupplierLedgerId && l.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new AccountingException("INVALID_LEDGER", "Supplier ledger not found or disabled.");
            if (!supplier.IsActive) throw new AccountingException("INVALID_LEDGER", "Supplier ledger not found or disabled.");

            // Returns only the allocations with a positive amount, already checked against the
            // per-invoice and total limits.
            var validAllocations = await ValidateAllocationsAsync(request.SupplierLedgerId, request.Amount, request.Allocations, cancellationToken);

            // A new payment starts as Draft with no payment number, voucher or cheque;
            // PostPaymentAsync sets those.
            var payment = new Payment
            {
                CompanyId = request.CompanyId, FinancialYearId = request.FinancialYearId, BranchId = request.BranchId,
                PaymentDate = request.PaymentDate, SupplierLedgerId = request.SupplierLedgerId,
                PaymentModeId = request.PaymentModeId, PaymentLedgerId = request.PaymentLedgerId,
                IsPdc = request.IsPdc, Amount = request.Amount, ReferenceNumber = request.ReferenceNumber,
                ChequeNumber = request.ChequeNumber, ChequeDate = request.ChequeDate, ChequeBankName = request.ChequeBankName,
                Narration = request.Narration, Status = ReceiptPaymentStatus.Draft, IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId, CreatedAt = DateTime.UtcNow
            };
            _dbContext.Payments.Add(payment);
            // This first save assigns payment.Id, which the allocation rows need as their
            // PaymentId, so the allocations are added only after it.
            await _dbContext.SaveChangesAsync(cancellationToken);

            foreach (var alloc in validAllocations)
                _dbContext.PaymentAllocations.Add(new PaymentAllocation
                {
                    PaymentId = payment.Id, PurchaseInvoiceId = alloc.PurchaseInvoiceId, AllocatedAmount = alloc.Amount, CreatedAt = DateTime.UtcNow
                });
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "create", "payment", payment.Id, companyId: request.CompanyId, cancellationToken: cancellationToken);
            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CreatePaymentResult(payment.Id, WasDuplicate: false);
        }
        catch { if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken); throw; }
    }

    /// <summary>
    /// Posting locks the draft, re-checks its allocations against live outstanding, builds and
    /// posts a PAYMENT voucher, and optionally records TDS and an issued cheque. It then marks the
    /// payment Posted, using the voucher number as the payment number.
    /// </summary>
    public async Task<PostPaymentResult> PostPaymentAsync(
        long paymentId, long userId, PostPaymentOptions options, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction ? await _dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // FOR UPDATE holds a row lock until the transaction ends. Two concurrent posts of the
            // same draft therefore run one after the other, and the second sees Posted and fails
            // the status check.
            var payment = await _dbContext.Payments.FromSqlInterpolated($"SELECT * FROM tbl_fin_payment WHERE id = {paymentId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Payment not found.");
            if (payment.Status != ReceiptPaymentStatus.Draft)
                throw new AccountingException("INVALID_STATE", $"Only a draft payment can be posted (current status: {payment.Status.ToString().ToLowerInvariant()}).");
            await _vouchers.AssertCompanyAndFyOpenAsync(payment.CompanyId, payment.FinancialYearId, cancellationToken);
            // FirstAsync throws if the company row is missing instead of returning null.
            var company = await _dbContext.Companies.FirstAsync(c => c.Id == payment.CompanyId, cancellationToken);

            // Outstanding amounts may have dropped since the draft was created. Each stored
            // allocation row is compared on its own with the invoice's current outstanding, and an
            // invoice the outstanding service no longer returns is skipped.
            var allocations = await _dbContext.PaymentAllocations.Where(a => a.PaymentId == paymentId).ToListAsync(cancellationToken);
            foreach (var alloc in allocations)
            {
                var live = await _outstanding.GetPurchaseInvoiceOutstandingAsync(alloc.PurchaseInvoiceId, cancellationToken);
                if (live is not null && alloc.AllocatedAmount > live.Outstanding)
                    throw new AccountingException("OVER_ALLOCATION", $"Invoice #{alloc.PurchaseInvoiceId} no longer has enough outstanding to cover this allocation (another payment may have been posted since).");
            }

            // For a PDC, the credit goes to the company's PDC Payable ledger instead of the chosen
            // payment ledger; ClearChequePaymentAsync later moves that balance to a bank ledger.
            var targetLedgerId = payment.PaymentLedgerId;
            if (payment.IsPdc)
            {
                if (company.PdcPayableLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG", "No PDC Payable ledger is configured for this company (Setup → Ledger configuration).");
                targetLedgerId = company.PdcPayableLedgerId.Value;
            }

            // Optional TDS — tds_section_id provided means deduct TDS out of this payment.
            TdsCalculationResult? tdsResult = null;
            // Without a section id, no TDS is calculated and the TDS amount below stays 0.
            if (options.TdsSectionId.HasValue)
            {
                if (company.TdsPayableLedgerId is null)
                    throw new AccountingException("MISSING_LEDGER_CONFIG", "No TDS Payable ledger is configured for this company.");

                tdsResult = await _statutory.CalculateTdsAsync(
                    payment.CompanyId, payment.FinancialYearId, options.TdsSectionId.Value,
                    payment.SupplierLedgerId, payment.Amount, payment.PaymentDate, cancellationToken);
                // A section that does not apply stops posting with the statutory service's reason;
                // the payment is not posted without the tax.
                if (!tdsResult.Applicable)
                    throw new AccountingException("TDS_NOT_APPLICABLE", tdsResult.Reason);
            }

            // Build the voucher entries: the supplier is debited with the gross amount; when TDS
            // is deducted, TDS Payable is credited with the tax and the bank/PDC ledger with the
            // net amount (gross D = TDS C + net C).
            var tdsAmount = tdsResult?.TdsAmount ?? 0m;
            // For a 10,000 payment where the statutory service returns a TDS amount of 100, the
            // voucher becomes supplier Dr 10,000, TDS Payable Cr 100, and bank or PDC Payable Cr
            // 9,900, which balances.
            var netAmount = payment.Amount - tdsAmount;

            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = payment.SupplierLedgerId, EntryType = BalanceType.Debit, Amount = payment.Amount, Narration = "Payment" },
            };
            // The TDS line is left out when the amount is 0, leaving a two-line voucher for the
            // full amount. The ! on TdsPayableLedgerId rests on the null check made above whenever
            // a section was given.
            if (tdsAmount > 0)
                entries.Add(new VoucherEntryInput { LedgerId = company.TdsPayableLedgerId!.Value, EntryType = BalanceType.Credit, Amount = tdsAmount, Narration = "TDS deducted" });
            entries.Add(new VoucherEntryInput { LedgerId = targetLedgerId, EntryType = BalanceType.Credit, Amount = netAmount, Narration = "Payment" });

            // The voucher is created and then posted in two calls, and the posted voucher's number
            // becomes the payment number. With an empty narration, the text would end in a dash
            // and a space, which Trim removes.
            var voucherResult = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = payment.CompanyId, FinancialYearId = payment.FinancialYearId, BranchId = payment.BranchId,
                VoucherTypeCode = "PAYMENT", VoucherDate = payment.PaymentDate,
                Narration = $"Payment — {payment.Narration}".Trim(), ReferenceNumber = payment.ReferenceNumber,
                Entries = entries
            }, userId, cancellationToken);
            var posted = await _vouchers.PostVoucherAsync(voucherResult.Id, userId, cancellationToken);

            if (tdsAmount > 0)
            {
                // Recorded only after the voucher exists, since the deduction row carries its id;
                // the taxable base is the gross payment amount.
                await _statutory.RecordTdsDeductionAsync(new RecordTdsDeductionRequest
                {
                    CompanyId = payment.CompanyId, FinancialYearId = payment.FinancialYearId, PaymentId = paymentId,
                    SectionId = options.TdsSectionId!.Value, DeducteeLedgerId = payment.SupplierLedgerId,
                    TaxableBase = payment.Amount, RateApplied = tdsResult!.RateApplied,
                    TdsAmount = tdsAmount, VoucherId = voucherResult.Id
                }, cancellationToken);
            }

            long? chequeId = null;
            // A cheque row is created only when a cheque number exists, and CreatePaymentAsync
            // required a cheque date in that case, which the ! on ChequeDate relies on. The cheque
            // records the gross amount and starts as Issued, the only status
            // ClearChequePaymentAsync accepts.
            if (!string.IsNullOrEmpty(payment.ChequeNumber))
            {
                var cheque = new Cheque
                {
                    CompanyId = payment.CompanyId, Direction = ChequeDirection.Issued, ChequeNumber = payment.ChequeNumber!,
                    ChequeDate = payment.ChequeDate!.Value, BankName = payment.ChequeBankName, PartyLedgerId = payment.SupplierLedgerId,
                    Amount = payment.Amount, IsPdc = payment.IsPdc, Status = ChequeStatus.Issued,
                    SourceType = "payment", SourceId = paymentId, CreatedBy = userId, CreatedAt = DateTime.UtcNow
                };
                _dbContext.Cheques.Add(cheque);
                // Saved here to obtain cheque.Id before the payment row is linked to it.
                await _dbContext.SaveChangesAsync(cancellationToken);
                chequeId = cheque.Id;
            }

            payment.Status = ReceiptPaymentStatus.Posted;
            payment.PaymentNumber = posted.VoucherNumber;
            payment.VoucherId = voucherResult.Id;
            payment.ChequeId = chequeId;
            payment.PostedBy = userId;
            payment.PostedAt = DateTime.UtcNow;
            // One save writes the locked payment's new status and links. A failure from here to
            // the commit rolls back the owned transaction together with the cheque row saved
            // above.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "payment", paymentId, oldValues: null, newValues: new { posted.VoucherNumber }, companyId: payment.CompanyId, cancellationToken: cancellationToken);
            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new PostPaymentResult(paymentId, posted.VoucherNumber);
        }
        catch { if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken); throw; }
    }

    /// <summary>
    /// Cancelling reverses a posted payment's voucher and, for a cleared PDC, its clearing voucher
    /// too, then marks the cheque and the payment Cancelled. Drafts, bounced payments and already
    /// cancelled payments fail the status check.
    /// </summary>
    public async Task<CancelPaymentResult> CancelPaymentAsync(
        long paymentId, long userId, string reason, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction ? await _dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // Same row lock as in posting, so a concurrent bounce or cancel of this payment waits
            // and then fails its status check.
            var payment = await _dbContext.Payments.FromSqlInterpolated($"SELECT * FROM tbl_fin_payment WHERE id = {paymentId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Payment not found.");
            if (payment.Status != ReceiptPaymentStatus.Posted)
                throw new AccountingException("INVALID_STATE", $"Only a posted payment can be cancelled (current status: {payment.Status.ToString().ToLowerInvariant()}).");
            await _vouchers.AssertCompanyAndFyOpenAsync(payment.CompanyId, payment.FinancialYearId, cancellationToken);

            // PostPaymentAsync sets VoucherId together with the Posted status, which the ! relies
            // on. A null reason falls back to a default text for the reversal, while CancelReason
            // below stores the value exactly as passed. The reversal number returned is this first
            // reversal's.
            var reversal = await _vouchers.CancelVoucherAsync(payment.VoucherId!.Value, userId, reason ?? "Payment cancelled", cancellationToken);

            if (payment.ChequeId is not null)
            {
                // A cleared PDC also has its clearing voucher reversed, so the bank gets the money
                // back along with the supplier.
                var cheque = await _dbContext.Cheques.FirstAsync(c => c.Id == payment.ChequeId.Value, cancellationToken);
                if (cheque.Status == ChequeStatus.Cleared)
                    await _vouchers.CancelVoucherAsync(cheque.ClearingVoucherId!.Value, userId, reason ?? "Payment cancelled", cancellationToken);
                // The cheque is marked Cancelled whether it was still issued or already cleared.
                cheque.Status = ChequeStatus.Cancelled;
            }

            payment.Status = ReceiptPaymentStatus.Cancelled;
            payment.CancelledBy = userId;
            payment.CancelledAt = DateTime.UtcNow;
            payment.CancelReason = reason;
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "cancel", "payment", paymentId, oldValues: null, newValues: new { ReversalVoucherNumber = reversal.ReversalNumber }, reason: reason, companyId: payment.CompanyId, cancellationToken: cancellationToken);
            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CancelPaymentResult(paymentId, reversal.ReversalNumber);
        }
        catch { if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken); throw; }
    }

    /// <summary>
    /// Bouncing applies only to a posted payment with a cheque that is not already bounced or
    /// cancelled. It reverses the ledger effect like a cancellation, but leaves the payment in
    /// Bounced status instead of Cancelled.
    /// </summary>
    public async Task<BouncePaymentResult> BouncePaymentChequeAsync(
        long paymentId, long userId, string reason, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction ? await _dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var payment = await _dbContext.Payments.FromSqlInterpolated($"SELECT * FROM tbl_fin_payment WHERE id = {paymentId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Payment not found.");
            if (payment.Status != ReceiptPaymentStatus.Posted)
                throw new AccountingException("INVALID_STATE", $"Only a posted payment can be marked bounced (current status: {payment.Status.ToString().ToLowerInvariant()}).");
            if (payment.ChequeId is null) throw new AccountingException("INVALID_STATE", "This payment has no associated cheque.");
            await _vouchers.AssertCompanyAndFyOpenAsync(payment.CompanyId, payment.FinancialYearId, cancellationToken);

            // The cheque row is locked as well, so a concurrent clearing of the same PDC waits
            // until this bounce ends and then fails its own status check.
            var cheque = await _dbContext.Cheques.FromSqlInterpolated($"SELECT * FROM tbl_fin_cheque WHERE id = {payment.ChequeId.Value} FOR UPDATE").FirstAsync(cancellationToken);
            if (cheque.Status is ChequeStatus.Bounced or ChequeStatus.Cancelled)
                throw new AccountingException("INVALID_STATE", $"Cheque is already {cheque.Status.ToString().ToLowerInvariant()}.");

            // A PDC that has already been cleared is reversed via its own clearing voucher and
            // then the original payment voucher.
            var voucherToReverse = cheque.Status == ChequeStatus.Cleared ? cheque.ClearingVoucherId!.Value : payment.VoucherId!.Value;
            // For a cleared PDC, the clearing voucher is reversed first and then the payment
            // voucher, the reverse of the order they were posted in, and the number returned to
            // the caller is the clearing reversal's. For an uncleared cheque, only the payment
            // voucher is reversed.
            var reversal = await _vouchers.CancelVoucherAsync(voucherToReverse, userId, reason ?? "Cheque bounced", cancellationToken);
            if (cheque.Status == ChequeStatus.Cleared)
                await _vouchers.CancelVoucherAsync(payment.VoucherId!.Value, userId, reason ?? "Cheque bounced", cancellationToken);

            cheque.Status = ChequeStatus.Bounced;
            cheque.UpdatedAt = DateTime.UtcNow;
            // CancelReason also holds the bounce reason, while CancelledBy and CancelledAt stay
            // unset.
            payment.Status = ReceiptPaymentStatus.Bounced;
            payment.CancelReason = reason;
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Logged under the action name "cancel"; the cheque_bounced marker in the new values
            // tells it apart from a plain cancellation.
            await _audit.LogAsync(userId, "cancel", "payment", paymentId, oldValues: null, newValues: new { ReversalVoucherNumber = reversal.ReversalNumber, Cheque = "cheque_bounced" }, reason: reason, companyId: payment.CompanyId, cancellationToken: cancellationToken);
            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new BouncePaymentResult(paymentId, reversal.ReversalNumber);
        }
        catch { if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken); throw; }
    }

    /// <summary>
    /// Clearing applies only to issued post-dated cheques still in Issued status. A received cheque
    /// gets the same NOT_FOUND error as a missing one.
    /// </summary>
    public async Task<ClearChequeResult> ClearChequePaymentAsync(
        long chequeId, long clearFromLedgerId, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _dbContext.Database.CurrentTransaction is null;
        using var transaction = ownsTransaction ? await _dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var cheque = await _dbContext.Cheques.FromSqlInterpolated($"SELECT * FROM tbl_fin_cheque WHERE id = {chequeId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken) ?? throw new AccountingException("NOT_FOUND", "Cheque not found.");
            if (cheque.Direction != ChequeDirection.Issued) throw new AccountingException("NOT_FOUND", "Cheque not found."); // only issued (payment) cheques
            if (!cheque.IsPdc) throw new AccountingException("INVALID_STATE", "Only a post-dated cheque needs a separate clearing step.");
            if (cheque.Status != ChequeStatus.Issued)
                throw new AccountingException("INVALID_STATE", $"Only an issued (not yet cleared) PDC can be cleared (current status: {cheque.Status.ToString().ToLowerInvariant()}).");

            // The payment is found through the cheque's SourceId and supplies the financial year
            // and branch for the clearing voucher.
            var payment = await _dbContext.Payments.FirstAsync(p => p.Id == cheque.SourceId, cancellationToken);
            var company = await _dbContext.Companies.FirstAsync(c => c.Id == cheque.CompanyId, cancellationToken);
            if (company.PdcPayableLedgerId is null)
                throw new AccountingException("MISSING_LEDGER_CONFIG", "No PDC Payable ledger is configured.");

            // The original payment credited PDC Payable — clearing moves that balance over to
            // the bank/cash ledger the caller picks. A Contra voucher does exactly this: debit
            // PDC Payable, credit bank.
            var entries = new List<VoucherEntryInput>
            {
                new() { LedgerId = company.PdcPayableLedgerId.Value, EntryType = BalanceType.Debit, Amount = cheque.Amount, Narration = $"PDC cleared — cheque {cheque.ChequeNumber}" },
                new() { LedgerId = clearFromLedgerId, EntryType = BalanceType.Credit, Amount = cheque.Amount, Narration = $"PDC cleared — cheque {cheque.ChequeNumber}" }
            };
            // The voucher is dated today's UTC date, not the cheque date, and both lines carry the
            // full cheque amount. For a 5,000 cheque, the entries are PDC Payable Dr 5,000 and the
            // chosen ledger Cr 5,000.
            var voucherResult = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = cheque.CompanyId, FinancialYearId = payment.FinancialYearId, BranchId = payment.BranchId,
                VoucherTypeCode = "CONTRA", VoucherDate = DateOnly.FromDateTime(DateTime.UtcNow),
                Narration = $"PDC clearing — cheque {cheque.ChequeNumber}", ReferenceNumber = cheque.ChequeNumber, Entries = entries
            }, userId, cancellationToken);
            await _vouchers.PostVoucherAsync(voucherResult.Id, userId, cancellationToken);

            cheque.Status = ChequeStatus.Cleared;
            // CancelPaymentAsync and BouncePaymentChequeAsync later read ClearingVoucherId to
            // reverse this voucher.
            cheque.ClearingVoucherId = voucherResult.Id;
            cheque.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "update", "cheque", chequeId, oldValues: null, newValues: new { status = "cleared", clearingVoucherId = voucherResult.Id }, companyId: cheque.CompanyId, cancellationToken: cancellationToken);
            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new ClearChequeResult(chequeId, voucherResult.Id);
        }
        catch { if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken); throw; }
    }

    // --- List / detail ---

    public async Task<IReadOnlyList<PaymentDto>> ListPaymentsAsync(
        long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default)
    {
        // Filters to one company and financial year. A status string is parsed case-insensitively
        // into the enum, so "POSTED" and "posted" match alike, and an unknown name makes
        // Enum.Parse throw an ArgumentException.
        var query = _dbContext.Payments.Where(p => p.CompanyId == companyId && p.FinancialYearId == financialYearId);
        if (status is not null)
        {
            var parsedStatus = Enum.Parse<ReceiptPaymentStatus>(status, ignoreCase: true);
            query = query.Where(p => p.Status == parsedStatus);
        }

        // Only the 200 most recent payments by id are returned, newest first. The inner join to
        // ledgers drops any payment whose supplier ledger row is absent, and the status is
        // returned lower-cased.
        return await query.OrderByDescending(p => p.Id).Take(200)
            .Join(_dbContext.Ledgers, p => p.SupplierLedgerId, l => l.Id, (p, l) => new PaymentDto
            {
                Id = p.Id, PaymentNumber = p.PaymentNumber, PaymentDate = p.PaymentDate, SupplierLedgerId = p.SupplierLedgerId,
                SupplierName = l.Name, PaymentLedgerId = p.PaymentLedgerId, Amount = p.Amount, Status = p.Status.ToString().ToLower(),
                IsPdc = p.IsPdc, VoucherId = p.VoucherId, CancelReason = p.CancelReason
            }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the detail view in three queries: the payment joined to its supplier ledger, its
    /// allocations joined to invoice numbers, and its cheque when one is linked. An unknown id
    /// returns null, so callers must check the result.
    /// </summary>
    public async Task<PaymentWithAllocationsDto> GetPaymentWithAllocationsAsync(long paymentId, CancellationToken cancellationToken = default)
    {
        var payment = await _dbContext.Payments.Where(p => p.Id == paymentId).Join(_dbContext.Ledgers, p => p.SupplierLedgerId, l => l.Id,
            (p, l) => new PaymentDto
            {
                Id = p.Id, PaymentNumber = p.PaymentNumber, PaymentDate = p.PaymentDate, SupplierLedgerId = p.SupplierLedgerId,
                SupplierName = l.Name, PaymentLedgerId = p.PaymentLedgerId, Amount = p.Amount, Status = p.Status.ToString().ToLower(),
                IsPdc = p.IsPdc, VoucherId = p.VoucherId, CancelReason = p.CancelReason
            }).FirstOrDefaultAsync(cancellationToken);
        if (payment is null) return null!;

        // The inner join drops any allocation row whose invoice has no matching PurchaseInvoices
        // row.
        var allocations = await _dbContext.PaymentAllocations.Where(a => a.PaymentId == paymentId)
            .Join(_dbContext.PurchaseInvoices, a => a.PurchaseInvoiceId, pi => pi.Id, (a, pi) => new PaymentAllocationDto(
                a.Id, a.PurchaseInvoiceId, pi.InvoiceNumber, a.AllocatedAmount)).ToListAsync(cancellationToken);

        // ChequeId is read in a separate query because the projection above does not include it.
        var chequeId = await _dbContext.Payments.Where(p => p.Id == paymentId).Select(p => p.ChequeId).FirstAsync(cancellationToken);
        ChequeDto? cheque = null;
        if (chequeId is not null)
            cheque = await _dbContext.Cheques.Where(c => c.Id == chequeId.Value)
                .Select(c => new ChequeDto
                {
                    Id = c.Id, ChequeNumber = c.ChequeNumber, ChequeDate = c.ChequeDate, BankName = c.BankName, Amount = c.Amount,
                    Status = c.Status.ToString().ToLower(), IsPdc = c.IsPdc
                }).FirstOrDefaultAsync(cancellationToken);

        return new PaymentWithAllocationsDto(payment, allocations, cheque);
    }

    /// <summary>
    /// Checks each draft allocation against the invoice's live state. The invoice must be posted
    /// and belong to the payment's supplier, the running total per invoice must stay within its
    /// outstanding, and the grand total must stay within the payment amount. Lines of zero or a
    /// negative amount are skipped without error and are not returned.
    /// </summary>
    private async Task<List<ValidatedAllocation>> ValidateAllocationsAsync(
        long supplierLedgerId, decimal amount, IReadOnlyList<PaymentAllocationInput> allocations, CancellationToken cancellationToken)
    {
        var validated = new List<ValidatedAllocation>();
        decimal sum = 0m;
        var perInvoice = new Dictionary<long, decimal>();
        foreach (var a in allocations)
        {
            if (a.Amount <= 0) continue;
            var live = await _outstanding.GetPurchaseInvoiceOutstandingAsync(a.PurchaseInvoiceId, cancellationToken);
            if (live is null || live.Status != "posted")
                throw new AccountingException("INVALID_ALLOCATION", $"Invoice #{a.PurchaseInvoiceId} is not a posted purchase invoice.");
            if (live.SupplierLedgerId != supplierLedgerId)
                throw new AccountingException("INVALID_ALLOCATION", $"Invoice #{a.PurchaseInvoiceId} does not belong to this supplier.");
            // Lines for one invoice are added together before the comparison with its
            // outstanding. Partial allocation is allowed: the total may be below the payment
            // amount but never above it.
            var already = perInvoice.GetValueOrDefault(a.PurchaseInvoiceId);
            // With 500 outstanding on an invoice, lines of 300 and 300 fail on the second, since
            // 300 + 300 = 600 > 500, even though each line alone fits.
            if (already + a.Amount > live.Outstanding)
                throw new AccountingException("OVER_ALLOCATION", $"Cannot allocate ₹{a.Amount:N2} to invoice #{a.PurchaseInvoiceId} — only ₹{live.Outstanding:N2} is outstanding on it.");
            perInvoice[a.PurchaseInvoiceId] = already + a.Amount;
            sum += a.Amount;
            validated.Add(new ValidatedAllocation(a.PurchaseInvoiceId, a.Amount));
        }
        // The total is checked only after every line has passed its invoice checks. A payment of
        // 1,000 with lines of 400 and 700 on different invoices fails here at 1,100. An empty list
        // passes with a sum of 0 and yields no allocations.
        if (sum > amount)
            throw new AccountingException("OVER_ALLOCATION", $"Total allocated (₹{sum:N2}) cannot exceed the payment amount (₹{amount:N2}).");
        return validated;
    }

    /// <summary>
    /// Carries the invoice id and amount of a line that passed validation, kept in input order.
    /// </summary>
    private sealed record ValidatedAllocation(long PurchaseInvoiceId, decimal Amount);
}
