/*
 * Records manual stock adjustments and moves each one from draft to posted to cancelled. Creating
 * one validates the request and stores a header with numbered lines as a draft, and changes no
 * stock. Posting locks the header row and replays each line through the stock and valuation
 * services in line order, then assigns a number. Cancelling locks the row again, voids and
 * reverses the valuation entries, and issues the inverse movements. Each changing method joins a
 * transaction already open on the shared context, or else opens, commits and rolls back its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RenreRa.Application.DTOs.Inventory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// A manual quantity increase/decrease that touches no party or account. Increase = MoveStockIn +
/// a new valuation layer; decrease = MoveStockOut + valuation consumption by the company's
/// valuation method. Cancel reverses both halves.
/// </summary>
public sealed class StockAdjustmentService : IStockAdjustmentService
{
    /// <summary>
    /// Shared with the stock, valuation and voucher work only through the ambient transaction it
    /// carries, which decides whether each method owns its transaction.
    /// </summary>
    private readonly FinanceDbContext dbContext;

    private readonly IVoucherService vouchers;

    private readonly IStockService stock;

    private readonly IValuationService valuation;

    private readonly IAuditService audit;

    /// <summary>
    /// A request line after validation; UnitId comes from the stored item, not from the request.
    /// </summary>
    private sealed record LoadedLine(long ItemId, long UnitId, decimal Qty, AdjustmentDirection Direction, decimal? Rate);

    public StockAdjustmentService(
        FinanceDbContext dbContext,
        IVoucherService vouchers,
        IStockService stock,
        IValuationService valuation,
        IAuditService audit)
    {
        this.dbContext = dbContext;
        this.vouchers = vouchers;
        this.stock = stock;
        this.valuation = valuation;
        this.audit = audit;
    }

    /// <summary>
    /// Returns the adjustment id and a flag that is true when an earlier adjustment with the same
    /// idempotency key was found instead of a new one being created.
    /// </summary>
    public async Task<CreateStockAdjustmentResult> CreateStockAdjustmentAsync(
        CreateStockAdjustmentRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // Checked before any transaction opens, so a missing reason costs no database work.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new AccountingException("INVALID_ADJUSTMENT", "A reason is required for every stock adjustment.");
        }

        // When a caller already has a transaction, this method neither commits nor rolls back; the
        // caller's outcome decides everything written here.
        var ownsTransaction = this.dbContext.Database.CurrentTransaction == null;
        var transaction = ownsTransaction ? await this.dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // Idempotency hit short-circuits before we touch validation state.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                // The key is scoped to the company, so the same key under another company creates
                // a new adjustment. A hit returns the stored adjustment as it is, whatever the
                // request's other fields say.
                var existingId = await this.dbContext.StockAdjustments
                    .Where(a => a.CompanyId == request.CompanyId && a.IdempotencyKey == request.IdempotencyKey)
                    .Select(a => (long?)a.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId.HasValue)
                {
                    if (ownsTransaction)
                    {
                        // The owned transaction is committed even on this read-only path, so it
                        // ends before the finally block disposes it.
                        await transaction!.CommitAsync(cancellationToken);
                    }

                    return new CreateStockAdjustmentResult(existingId.Value, true);
                }
            }

            await this.vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);
            // Any invalid line throws here, before the header is added, so a rejected request
            // writes nothing.
            var lines = await this.LoadLinesAsync(request.CompanyId, request.Lines, cancellationToken);

            // AdjustmentNumber stays unset until posting; a draft is known only by its id.
            var adjustment = new StockAdjustment
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                AdjustmentDate = request.AdjustmentDate,
                GodownId = request.GodownId,
                Reason = request.Reason.Trim(),
                Status = VoucherStatus.Draft,
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            };
            this.dbContext.StockAdjustments.Add(adjustment);
            // This first save is needed so that adjustment.Id holds the generated key before the
            // item rows below refer to it.
            await this.dbContext.SaveChangesAsync(cancellationToken);

            // Line numbers start at 1 and follow the request order; post and cancel read the lines
            // back ordered by this number.
            var lineNo = 1;
            foreach (var line in lines)
            {
                this.dbContext.StockAdjustmentItems.Add(new StockAdjustmentItem
                {
                    AdjustmentId = adjustment.Id,
                    LineNo = lineNo++,
                    ItemId = line.ItemId,
                    UnitId = line.UnitId,
                    Direction = line.Direction,
                    Qty = line.Qty,
                    Rate = line.Rate,
                });
            }
            await this.dbContext.SaveChangesAsync(cancellationToken);

            // The audit entry is written inside the same transaction, so it is rolled back
            // together with the adjustment.
            await this.audit.LogAsync(userId, "create", "stock_adjustment", adjustment.Id,
                companyId: request.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction)
            {
                await transaction!.CommitAsync(cancellationToken);
            }

            return new CreateStockAdjustmentResult(adjustment.Id, false);
        }
        catch
        {
            // Without an owned transaction the exception simply propagates, and the caller's
            // transaction decides what happens to the writes.
            if (ownsTransaction)
            {
                await transaction!.RollbackAsync(cancellationToken);
            }

            throw;
        }
        finally
        {
            // transaction is null when the method joined a caller's transaction, so only an owned
            // one is disposed.
            transaction?.Dispose();
        }
    }

    public async Task<PostStockAdjustmentResult> PostStockAdjustmentAsync(
        long adjustmentId, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = this.dbContext.Database.CurrentTransaction == null;
        var transaction = ownsTransaction ? await this.dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // FOR UPDATE holds a row lock until the transaction ends. A second post or cancel of
            // the same adjustment waits here, then sees the changed status and fails the check
            // below.
            var adjustment = await this.dbContext.StockAdjustments
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_stock_adjustment WHERE id = {adjustmentId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Stock adjustment not found.");

            // The status is checked only after the lock, so two concurrent posts cannot both pass
            // it.
            if (adjustment.Status != VoucherStatus.Draft)
            {
                throw new AccountingException("INVALID_STATE",
                    $"Only a draft adjustment can be posted (current status: {adjustment.Status.ToString().ToLowerInvariant()}).");
            }
            await this.vouchers.AssertCompanyAndFyOpenAsync(adjustment.CompanyId, adjustment.FinancialYearId, cancellationToken);

            // FirstAsync throws if the company row is missing, which rolls back an owned
            // transaction.
            var company = await this.dbContext.Companies.FirstAsync(c => c.Id == adjustment.CompanyId, cancellationToken);
            var items = await this.dbContext.StockAdjustmentItems.Where(i => i.AdjustmentId == adjustmentId)
                .OrderBy(i => i.LineNo).ToListAsync(cancellationToken);

            // A decrease consumes the item's valuation layers; a shortfall is allowed unless the
            // company's negative stock policy blocks it.
            var allowShortfall = company.NegativeStockPolicy != NegativeStockPolicy.Block;

            // Each line makes two calls, a quantity movement and a valuation change, all inside
            // the one transaction, so a failure on any line undoes the earlier lines too.
            foreach (var item in items)
            {
                if (item.Direction == AdjustmentDirection.Increase)
                {
                    // Increase adds a layer at the supplied rate (required greater than zero at entry).
                    await this.stock.MoveStockInAsync(new StockMovement
                    {
                        TxnType = StockTxnType.Adjustment,
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        Rate = item.Rate,
                        ReferenceType = "stock_adjustment",
                        ReferenceId = adjustmentId,
                        TxnDate = adjustment.AdjustmentDate,
                        UserId = userId,
                    }, cancellationToken);

                    // Rate!.Value depends on LoadLinesAsync having required a rate above zero for
                    // every increase line.
                    await this.valuation.CreateLayerAsync(new CreateLayerRequest
                    {
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        Rate = item.Rate!.Value,
                        TxnDate = adjustment.AdjustmentDate,
                        SourceType = StockCostLayerSourceType.Adjustment,
                        SourceReferenceType = "stock_adjustment",
                        SourceReferenceId = adjustmentId,
                        UserId = userId,
                    }, cancellationToken);
                }
                else
                {
                    // The stock service gets the company's policy as it is, while the valuation
                    // call below gets only the yes-or-no allowShortfall derived from it.
                    await this.stock.MoveStockOutAsync(new StockMovement
                    {
                        TxnType = StockTxnType.Adjustment,
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        ReferenceType = "stock_adjustment",
                        ReferenceId = adjustmentId,
                        TxnDate = adjustment.AdjustmentDate,
                        UserId = userId,
                    }, company.NegativeStockPolicy, cancellationToken);

                    await this.valuation.ConsumeStockAsync(new ConsumeStockRequest
                    {
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        Method = company.StockValuationMethod,
                        ReferenceType = "stock_adjustment",
                        ReferenceId = adjustmentId,
                        TxnDate = adjustment.AdjustmentDate,
                        AllowShortfall = allowShortfall,
                    }, cancellationToken);
                }
            }

            // The number comes from the id padded to at least six digits: id 42 gives "SA-000042",
            // and id 1234567 gives "SA-1234567" with no padding.
            var adjustmentNumber = $"SA-{adjustmentId:000000}";
            adjustment.Status = VoucherStatus.Posted;
            adjustment.AdjustmentNumber = adjustmentNumber;
            adjustment.PostedBy = userId;
            adjustment.PostedAt = DateTime.UtcNow;
            // One save writes the new status together with whatever the stock and valuation calls
            // left tracked on the shared context.
            await this.dbContext.SaveChangesAsync(cancellationToken);

            await this.audit.LogAsync(userId, "post", "stock_adjustment", adjustmentId,
                newValues: new { number = adjustmentNumber, adjustment.Reason }, companyId: adjustment.CompanyId,
                cancellationToken: cancellationToken);

            if (ownsTransaction)
            {
                await transaction!.CommitAsync(cancellationToken);
            }

            return new PostStockAdjustmentResult(adjustmentId, adjustmentNumber);
        }
        catch
        {
            if (ownsTransaction)
            {
                await transaction!.RollbackAsync(cancellationToken);
            }

            throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Undoes a posted adjustment. The reversing movements use the reference type
    /// "stock_adjustment_cancel" and keep the same reference id.
    /// </summary>
    public async Task CancelStockAdjustmentAsync(long adjustmentId, long userId, string reason,
        CancellationToken cancellationToken = default)
    {
        var ownsTransaction = this.dbContext.Database.CurrentTransaction == null;
        var transaction = ownsTransaction ? await this.dbContext.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var adjustment = await this.dbContext.StockAdjustments
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_stock_adjustment WHERE id = {adjustmentId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Stock adjustment not found.");

            // Only Posted passes, so a draft cannot be cancelled, and a cancelled one cannot be
            // cancelled twice.
            if (adjustment.Status != VoucherStatus.Posted)
            {
                throw new AccountingException("INVALID_STATE",
                    $"Only a posted adjustment can be cancelled (current status: {adjustment.Status.ToString().ToLowerInvariant()}).");
            }
            await this.vouchers.AssertCompanyAndFyOpenAsync(adjustment.CompanyId, adjustment.FinancialYearId, cancellationToken);
            // This check runs before anything is voided or reversed, so if it throws, no valuation
            // or stock change has been made.
            await this.valuation.AssertLayersUntouchedAsync("stock_adjustment", adjustmentId, cancellationToken);

            var items = await this.dbContext.StockAdjustmentItems.Where(i => i.AdjustmentId == adjustmentId)
                .OrderBy(i => i.LineNo).ToListAsync(cancellationToken);

            // Void this adjustment's layers first, then reverse its consumption.
            await this.valuation.VoidLayersAsync("stock_adjustment", adjustmentId, cancellationToken);
            // The layers are voided before the consumption is reversed; this order is kept on
            // every cancel.
            await this.valuation.ReverseConsumptionAsync("stock_adjustment", adjustmentId, cancellationToken);

            // The reversing movements are dated at today's UTC date, not at the adjustment date,
            // so they fall on the day of cancellation.
            var asOfDate = DateOnly.FromDateTime(DateTime.UtcNow);
            foreach (var item in items)
            {
                // Policy Allow is passed whatever the company's setting, so removing an increase's
                // quantity goes ahead even if stock has since fallen below it.
                if (item.Direction == AdjustmentDirection.Increase)
                {
                    // The void above removed every live layer from this adjustment, so an Increase's
                    // inverse is a plain outward movement — no valuation reversal is needed.
                    await this.stock.MoveStockOutAsync(new StockMovement
                    {
                        TxnType = StockTxnType.Adjustment,
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        ReferenceType = "stock_adjustment_cancel",
                        ReferenceId = adjustmentId,
                        TxnDate = asOfDate,
                        UserId = userId,
                    }, NegativeStockPolicy.Allow, cancellationToken);
                }
                else
                {
                    // Rate is copied from the line; for a decrease line it is whatever was
                    // entered, and may be null, since only increases require a rate.
                    await this.stock.MoveStockInAsync(new StockMovement
                    {
                        TxnType = StockTxnType.Adjustment,
                        CompanyId = adjustment.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = adjustment.GodownId,
                        Qty = item.Qty,
                        Rate = item.Rate,
                        ReferenceType = "stock_adjustment_cancel",
                        ReferenceId = adjustmentId,
                        TxnDate = asOfDate,
                        UserId = userId,
                    }, cancellationToken);
                }
            }

            adjustment.Status = VoucherStatus.Cancelled;
            adjustment.CancelledBy = userId;
            adjustment.CancelledAt = DateTime.UtcNow;
            // The reason is stored exactly as given, with no trimming, unlike the reason on
            // creation.
            adjustment.CancelReason = reason;
            await this.dbContext.SaveChangesAsync(cancellationToken);

            // The two positional nulls fill the parameters between entity id and reason, leaving
            // both unset for this entry.
            await this.audit.LogAsync(userId, "cancel", "stock_adjustment", adjustmentId,
                null, null, reason, companyId: adjustment.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction)
            {
                await transaction!.CommitAsync(cancellationToken);
            }
        }
        catch
        {
            if (ownsTransaction)
            {
                await transaction!.RollbackAsync(cancellationToken);
            }

            throw;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Returns at most the 200 highest ids for the company and year, newest first. Because the
    /// godown join is an inner join, an adjustment whose godown row is missing is left out.
    /// </summary>
    public async Task<IReadOnlyList<StockAdjustmentDto>> ListStockAdjustmentsAsync(
        long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default)
    {
        var query = this.dbContext.StockAdjustments.Where(a => a.CompanyId == companyId && a.FinancialYearId == financialYearId);
        if (status != null)
        {
            // Parsing ignores case, so "posted" matches Posted. Text that names no member makes
            // Enum.Parse throw ArgumentException, and a numeric string parses to the matching enum
            // value.
            var parsedStatus = Enum.Parse<VoucherStatus>(status, true);
            query = query.Where(a => a.Status == parsedStatus);
        }

        return await query
            .OrderByDescending(a => a.Id)
            .Take(200)
            .Join(this.dbContext.Godowns, a => a.GodownId, g => g.Id, (a, g) => new StockAdjustmentDto(
                a.Id, a.AdjustmentNumber, a.AdjustmentDate, a.GodownId, g.Name, a.Reason, a.Status))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no adjustment has this id, and also when its godown row is missing,
    /// because of the inner join.
    /// </summary>
    public async Task<StockAdjustmentWithItemsDto?> GetStockAdjustmentWithItemsAsync(
        long adjustmentId, CancellationToken cancellationToken = default)
    {
        var header = await this.dbContext.StockAdjustments.Where(a => a.Id == adjustmentId)
            .Join(this.dbContext.Godowns, a => a.GodownId, g => g.Id, (a, g) => new StockAdjustmentDto(
                a.Id, a.AdjustmentNumber, a.AdjustmentDate, a.GodownId, g.Name, a.Reason, a.Status))
            .FirstOrDefaultAsync(cancellationToken);
        if (header == null)
        {
            return null;
        }

        // Both joins are inner, so a line whose item or unit row is missing is dropped from the
        // result.
        var items = await this.dbContext.StockAdjustmentItems.Where(i => i.AdjustmentId == adjustmentId)
            .OrderBy(i => i.LineNo)
            .Join(this.dbContext.Items, i => i.ItemId, it => it.Id, (i, it) => new { i, it })
            .Join(this.dbContext.Units, x => x.i.UnitId, u => u.Id, (x, u) => new StockAdjustmentItemDto(
                x.i.ItemId, x.it.Name, x.it.Code, u.ShortName, x.i.Direction, x.i.Qty, x.i.Rate))
            .ToListAsync(cancellationToken);

        return new StockAdjustmentWithItemsDto(header, items);
    }

    /// <summary>
    /// Checks the lines in request order and throws on the first bad one, so a request is accepted
    /// whole or not at all. Each line costs one item query.
    /// </summary>
    private async Task<List<LoadedLine>> LoadLinesAsync(
        long companyId, IReadOnlyList<AdjustmentLineInput> rawLines, CancellationToken cancellationToken)
    {
        // An empty line list is rejected here, before the per-line checks run.
        if (rawLines.Count == 0)
        {
            throw new AccountingException("INVALID_ADJUSTMENT", "An adjustment needs at least one item line.");
        }

        var lines = new List<LoadedLine>(rawLines.Count);
        foreach (var raw in rawLines)
        {
            if (raw.Qty <= 0m)
            {
                throw new AccountingException("INVALID_ADJUSTMENT", $"Item #{raw.ItemId}: quantity must be greater than zero.");
            }
            // The pattern fails on null as well as on zero or below. An increase with rate null or
            // 0 throws, an increase at 12.5 passes, and a decrease passes with any rate, including
            // null.
            if (raw.Direction == AdjustmentDirection.Increase && !(raw.Rate is > 0m))
            {
                throw new AccountingException("INVALID_ADJUSTMENT", $"Item #{raw.ItemId}: an increase needs a rate greater than zero.");
            }

            // Filtering on the company as well as the id makes another company's item look like a
            // missing one, giving the same error.
            var item = await this.dbContext.Items
                .FirstOrDefaultAsync(i => i.Id == raw.ItemId && i.CompanyId == companyId, cancellationToken)
                ?? throw new AccountingException("INVALID_ITEM", $"Item #{raw.ItemId} does not belong to this company.");
            if (!item.IsActive)
            {
                throw new AccountingException("INVALID_ITEM", $"Item \"{item.Name}\" is disabled.");
            }

            // The unit stored on the line is the item's current unit, so later unit changes on the
            // item do not touch lines already saved.
            lines.Add(new LoadedLine(item.Id, item.UnitId, raw.Qty, raw.Direction, raw.Rate));
        }

        return lines;
    }
}
