/*
 * Records stock transfers between two godowns of one company, posts them and cancels them, and
 * reads them back with names attached. Create checks the request, then saves a draft header and
 * numbered item rows. Post locks the header and, item by item, moves quantity out of the source
 * godown, consumes its cost layers there, recreates those layers at the destination and moves
 * quantity in. Cancel voids the destination layers, reverses the source consumption and moves
 * quantities back, dated today. Status checks enforce the order Draft, then Posted, then
 * Cancelled, and each of these three methods opens its own transaction only when the shared
 * context has none.
 */
using RenreRa.Application.DTOs.Inventory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Stock Transfer — moves goods between godowns of the same company with no
/// finance side.
///
/// Create, Post and Cancel each run inside one transaction, joining the caller's
/// transaction when one is already open.
/// </summary>
public sealed class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Shared by every method; besides queries and saves, its current transaction decides whether a
    /// write method owns the transaction it runs in.
    /// </summary>
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _vouchers;
    private readonly IStockService _stock;
    private readonly IValuationService _valuation;
    private readonly IAuditService _audit;

    public StockTransferService(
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

    public async Task<CreateStockTransferResult> CreateStockTransferAsync(
        CreateStockTransferRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // Checked before any database work, so a same-godown request fails without opening a
        // transaction.
        if (request.FromGodownId == request.ToGodownId)
        {
            throw new AccountingException("INVALID_TRANSFER",
                "Source and destination godown must be different.");
        }

        // When the caller already has a transaction open, transaction stays null and this method
        // neither commits nor rolls back; those calls are guarded by ownsTransaction.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // A retry with the same key for the same company returns the earlier id with the flag
            // set to true, without checking its lines or godowns again. A null or empty key skips
            // this lookup, so every such call inserts a new transfer.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                var existingId = await _db.StockTransfers
                    .Where(t => t.CompanyId == request.CompanyId && t.IdempotencyKey == request.IdempotencyKey)
                    .Select(t => (long?)t.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId is not null)
                {
                    // Nothing was written, but an owned transaction is still committed so it ends
                    // before the early return.
                    if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
                    return new CreateStockTransferResult(existingId.Value, true);
                }
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);
            // Line validation runs before the godown check; any exception it throws lands in the
            // catch below and rolls back an owned transaction.
            var lines = await LoadLinesAsync(request.CompanyId, request.Lines, cancellationToken);

            // Both godowns must exist and belong to the transfer's company.
            var godownCount = await _db.Godowns.CountAsync(
                g => (g.Id == request.FromGodownId || g.Id == request.ToGodownId) && g.CompanyId == request.CompanyId,
                cancellationToken);
            // Because the two ids are known to differ, each one that exists for this company adds
            // exactly one to the count. Example: source 5 belongs to the company but destination 9
            // does not, so the count is 1 and the request is rejected.
            if (godownCount != 2)
            {
                throw new AccountingException("INVALID_GODOWN",
                    "Source and destination godown must belong to this company.");
            }

            // Saved as Draft with no TransferNumber; a number is only assigned when posting.
            var transfer = new StockTransfer
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                TransferDate = request.TransferDate,
                FromGodownId = request.FromGodownId,
                ToGodownId = request.ToGodownId,
                Status = VoucherStatus.Draft,
                Narration = request.Narration,
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow
            };
            _db.StockTransfers.Add(transfer);
            // This first save makes the database assign transfer.Id, which every item row needs as
            // its TransferId.
            await _db.SaveChangesAsync(cancellationToken);

            // Line numbers start at 1 and follow the request's line order; Post, Cancel and the
            // detail read all read items sorted by them.
            var lineNo = 1;
            foreach (var line in lines)
            {
                _db.StockTransferItems.Add(new StockTransferItem
                {
                    TransferId = transfer.Id,
                    LineNo = lineNo++,
                    ItemId = line.ItemId,
                    UnitId = line.UnitId,
                    Qty = line.Qty
                });
            }
            await _db.SaveChangesAsync(cancellationToken);

            // Logged after both saves so that transfer.Id is already set.
            await _audit.LogAsync(userId, "create", "stock_transfer", transfer.Id,
                companyId: request.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CreateStockTransferResult(transfer.Id, false);
        }
        catch
        {
            // When the transaction belongs to the caller, the exception is rethrown and the caller
            // decides whether to roll back.
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Null when the caller's transaction was joined, so only a transaction this method
            // began is disposed.
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Moves each line out of the source godown, consumes its cost layers there and
    /// recreates them at the destination godown at the same rates.
    /// </summary>
    public async Task<PostStockTransferResult> PostStockTransferAsync(
        long transferId, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            // FOR UPDATE locks the header row until the transaction ends. Two concurrent posts of
            // the same transfer therefore run one after the other, and the second sees Posted and
            // fails the status check. If the caller's transaction was joined, the lock lasts until
            // the caller ends it.
            StockTransfer? transfer = await _db.StockTransfers
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_stock_transfer WHERE id = {transferId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Stock transfer not found.");

            // Only a Draft may be posted, so a repeated post throws instead of moving the stock a
            // second time.
            if (transfer.Status != VoucherStatus.Draft)
            {
                throw new AccountingException("INVALID_STATE",
                    $"Only a draft transfer can be posted (current status: {transfer.Status.ToString().ToLowerInvariant()}).");
            }

            // Checked again here because the check made at creation does not cover a company or
            // year closed since then.
            await _vouchers.AssertCompanyAndFyOpenAsync(transfer.CompanyId, transfer.FinancialYearId, cancellationToken);

            var company = await _db.Companies.FirstAsync(c => c.Id == transfer.CompanyId, cancellationToken);

            List<StockTransferItem> items = await _db.StockTransferItems
                .Where(i => i.TransferId == transferId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // Every policy except Block sets AllowShortfall, so the valuation step is told to
            // tolerate a shortfall of cost layers.
            bool allowShortfall = company.NegativeStockPolicy != NegativeStockPolicy.Block;

            foreach (StockTransferItem item in items)
            {
                // For each item the order is: quantity out of the source under the company's
                // policy, then cost consumption at the source, then new layers at the destination,
                // then quantity in at the destination.
                await _stock.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.TransferOut,
                    CompanyId = transfer.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = transfer.FromGodownId,
                    Qty = item.Qty,
                    ReferenceType = "stock_transfer",
                    ReferenceId = transferId,
                    TxnDate = transfer.TransferDate,
                    UserId = userId
                }, company.NegativeStockPolicy, cancellationToken);

                ConsumeStockResult consumed = await _valuation.ConsumeStockAsync(new ConsumeStockRequest
                {
                    CompanyId = transfer.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = transfer.FromGodownId,
                    Qty = item.Qty,
                    Method = company.StockValuationMethod,
                    ReferenceType = "stock_transfer",
                    ReferenceId = transferId,
                    TxnDate = transfer.TransferDate,
                    AllowShortfall = allowShortfall
                }, cancellationToken);

                // One destination layer is created per consumed slice, copying its quantity and
                // rate. Example: 10 units consumed as 4 @ 50 and 6 @ 55 become two destination
                // layers, 4 @ 50 and 6 @ 55, not one averaged layer.
                foreach (LayerConsumption consumption in consumed.Consumptions)
                {
                    await _valuation.CreateLayerAsync(new CreateLayerRequest
                    {
                        CompanyId = transfer.CompanyId,
                        ItemId = item.ItemId,
                        GodownId = transfer.ToGodownId,
                        Qty = consumption.Qty,
                        Rate = consumption.Rate,
                        TxnDate = transfer.TransferDate,
                        SourceType = StockCostLayerSourceType.StockTransfer,
                        SourceReferenceType = "stock_transfer",
                        SourceReferenceId = transferId,
                        UserId = userId
                    }, cancellationToken);
                }

                await _stock.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.TransferIn,
                    CompanyId = transfer.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = transfer.ToGodownId,
                    Qty = item.Qty,
                    ReferenceType = "stock_transfer",
                    ReferenceId = transferId,
                    TxnDate = transfer.TransferDate,
                    UserId = userId
                }, cancellationToken);
            }

            // The number comes from the id, zero-padded to six digits: id 42 gives "ST-000042",
            // while ids above 999999 print every digit.
            string transferNumber = $"ST-{transferId:000000}";
            transfer.Status = VoucherStatus.Posted;
            transfer.TransferNumber = transferNumber;
            transfer.PostedBy = userId;
            transfer.PostedAt = DateTime.UtcNow;
            // Status changes only after every line has moved, so an exception inside the loop
            // leaves the transfer in Draft once the owned transaction rolls back.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "stock_transfer", transferId,
                newValues: new { transferNumber }, companyId: transfer.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new PostStockTransferResult(transferId, transferNumber);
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

    public async Task CancelStockTransferAsync(
        long transferId, long userId, string? reason, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        try
        {
            StockTransfer? transfer = await _db.StockTransfers
                .FromSqlInterpolated($"SELECT * FROM tbl_fin_stock_transfer WHERE id = {transferId} FOR UPDATE")
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Stock transfer not found.");

            // Only a Posted transfer can be cancelled; Draft and already Cancelled transfers
            // throw.
            if (transfer.Status != VoucherStatus.Posted)
            {
                throw new AccountingException("INVALID_STATE",
                    $"Only a posted transfer can be cancelled (current status: {transfer.Status.ToString().ToLowerInvariant()}).");
            }

            await _vouchers.AssertCompanyAndFyOpenAsync(transfer.CompanyId, transfer.FinancialYearId, cancellationToken);

            // Runs before any layer or stock change, so if it fails nothing has been altered yet.
            await _valuation.AssertLayersUntouchedAsync("stock_transfer", transferId, cancellationToken);

            List<StockTransferItem> items = await _db.StockTransferItems
                .Where(i => i.TransferId == transferId)
                .OrderBy(i => i.LineNo)
                .ToListAsync(cancellationToken);

            // Both calls find their rows by the same reference type and id that posting passed to
            // the valuation service; the destination layers are voided first, then the source
            // consumption is reversed.
            await _valuation.VoidLayersAsync("stock_transfer", transferId, cancellationToken);
            await _valuation.ReverseConsumptionAsync("stock_transfer", transferId, cancellationToken);

            // Reversal movements carry today's UTC date, not the transfer date, and the reference
            // type "stock_transfer_cancel" sets them apart from the posting movements.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);

            foreach (StockTransferItem item in items)
            {
                // This mirrors posting in reverse: quantity comes back into the source, then
                // leaves the destination.
                await _stock.MoveStockInAsync(new StockMovement
                {
                    TxnType = StockTxnType.TransferIn,
                    CompanyId = transfer.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = transfer.FromGodownId,
                    Qty = item.Qty,
                    ReferenceType = "stock_transfer_cancel",
                    ReferenceId = transferId,
                    TxnDate = today,
                    UserId = userId
                }, cancellationToken);

                // The destination move-out always passes Allow, whatever the company's own policy
                // is.
                await _stock.MoveStockOutAsync(new StockMovement
                {
                    TxnType = StockTxnType.TransferOut,
                    CompanyId = transfer.CompanyId,
                    ItemId = item.ItemId,
                    GodownId = transfer.ToGodownId,
                    Qty = item.Qty,
                    ReferenceType = "stock_transfer_cancel",
                    ReferenceId = transferId,
                    TxnDate = today,
                    UserId = userId
                }, NegativeStockPolicy.Allow, cancellationToken);
            }

            // The header is kept and marked Cancelled rather than deleted; its TransferNumber is
            // left in place.
            transfer.Status = VoucherStatus.Cancelled;
            transfer.CancelledBy = userId;
            transfer.CancelledAt = DateTime.UtcNow;
            transfer.CancelReason = reason;
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "cancel", "stock_transfer", transferId,
                reason: reason, companyId: transfer.CompanyId, cancellationToken: cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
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
    /// Lists the transfers of one company and financial year, optionally filtered by status, with
    /// both godown names filled in.
    /// </summary>
    public async Task<IReadOnlyList<StockTransferDto>> ListStockTransfersAsync(
        long companyId, long financialYearId, string? status = null, CancellationToken cancellationToken = default)
    {
        IQueryable<StockTransfer> query = _db.StockTransfers
            .Where(t => t.CompanyId == companyId && t.FinancialYearId == financialYearId);

        if (status is not null)
        {
            // Parsing ignores case, and a name that is not a VoucherStatus member makes Enum.Parse
            // throw an ArgumentException.
            VoucherStatus parsedStatus = Enum.Parse<VoucherStatus>(status, ignoreCase: true);
            query = query.Where(t => t.Status == parsedStatus);
        }

        // The newest 200 by id are taken before the godown joins. Because these are inner joins, a
        // transfer whose godown row is missing drops out, so fewer than 200 may come back.
        return await query
            .OrderByDescending(t => t.Id)
            .Take(200)
            .Join(_db.Godowns, t => t.FromGodownId, g => g.Id, (t, fg) => new { t, fg })
            .Join(_db.Godowns, x => x.t.ToGodownId, g => g.Id, (x, tg) => new StockTransferDto(
                x.t.Id, x.t.TransferNumber, x.t.TransferDate, x.t.FromGodownId, x.fg.Name,
                x.t.ToGodownId, tg.Name, x.t.Status, x.t.Narration))
            .ToListAsync(cancellationToken);
    }

    public async Task<StockTransferWithItemsDto?> GetStockTransferWithItemsAsync(
        long transferId, CancellationToken cancellationToken = default)
    {
        // Returns null when no transfer has this id or when one of its godowns does not join.
        StockTransferDto? transfer = await _db.StockTransfers
            .Where(t => t.Id == transferId)
            .Join(_db.Godowns, t => t.FromGodownId, g => g.Id, (t, fg) => new { t, fg })
            .Join(_db.Godowns, x => x.t.ToGodownId, g => g.Id, (x, tg) => new StockTransferDto(
                x.t.Id, x.t.TransferNumber, x.t.TransferDate, x.t.FromGodownId, x.fg.Name,
                x.t.ToGodownId, tg.Name, x.t.Status, x.t.Narration))
            .FirstOrDefaultAsync(cancellationToken);

        if (transfer is null) return null;

        // Items come back in line order, joined to the item master for name and code and to the
        // unit for its short name.
        var items = await _db.StockTransferItems
            .Where(i => i.TransferId == transferId)
            .OrderBy(i => i.LineNo)
            .Join(_db.Items, i => i.ItemId, it => it.Id, (i, it) => new { i, it })
            .Join(_db.Units, x => x.i.UnitId, u => u.Id, (x, u) => new StockTransferItemDto(
                x.i.ItemId, x.it.Name, x.it.Code, u.ShortName, x.i.Qty))
            .ToListAsync(cancellationToken);

        return new StockTransferWithItemsDto(transfer, items);
    }

    /* ---------------- private ---------------- */

    private async Task<List<LoadedLine>> LoadLinesAsync(
        long companyId, IReadOnlyList<TransferLineInput> rawLines, CancellationToken cancellationToken)
    {
        // An empty line list is rejected before any item lookup.
        if (rawLines.Count == 0)
        {
            throw new AccountingException("INVALID_TRANSFER", "A transfer needs at least one item line.");
        }

        var lines = new List<LoadedLine>(rawLines.Count);
        foreach (TransferLineInput raw in rawLines)
        {
            // Zero and negative quantities are rejected, and the message names the item id as
            // given in the request.
            if (raw.Qty <= 0m)
            {
                throw new AccountingException("INVALID_TRANSFER",
                    $"Item #{raw.ItemId}: quantity must be greater than zero.");
            }

            // One query per line, restricted to the given company. Duplicate item ids are not
            // merged, so each one becomes its own line.
            Item? item = await _db.Items.FirstOrDefaultAsync(
                i => i.Id == raw.ItemId && i.CompanyId == companyId, cancellationToken)
                ?? throw new AccountingException("INVALID_ITEM",
                    $"Item #{raw.ItemId} does not belong to this company.");

            if (!item.IsActive)
            {
                throw new AccountingException("INVALID_ITEM", $"Item \"{item.Name}\" is disabled.");
            }

            // The unit comes from the item master, not from the request.
            lines.Add(new LoadedLine(item.Id, item.UnitId, raw.Qty));
        }

        return lines;
    }

    /// <summary>
    /// A validated line that carries the item's own unit, used to build the stored item rows.
    /// </summary>
    private sealed record LoadedLine(long ItemId, long UnitId, decimal Qty);
}
