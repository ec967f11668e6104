/*
 * Computes an item's stock balance from its opening quantity plus stock ledger rows, and records
 * stock movements as ledger rows. Stock-out first gets the balance through GetStockOnHandAsync,
 * may refuse when the result would go below zero, then adds a QtyOut row. Stock-in adds a QtyIn
 * row directly. Each movement is saved at once through the shared context.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class StockService : IStockService
{
    private readonly FinanceDbContext db;

    public StockService(FinanceDbContext dbContext)
    {
        this.db = dbContext;
    }

    public async Task<decimal> GetStockOnHandAsync(long companyId, long itemId, long? godownId, CancellationToken cancellationToken = default)
    {
        // Projecting to a nullable makes FirstOrDefaultAsync return null when no item matches both
        // id and company, which the check below turns into INVALID_ITEM; a stored zero opening
        // still passes.
        decimal? opening = await db.Items
            .Where(i => i.Id == itemId && i.CompanyId == companyId)
            .Select(i => i.OpeningQty)
            .FirstOrDefaultAsync(cancellationToken);

        if (opening == null)
        {
            throw new AccountingException("INVALID_ITEM", $"Item #{itemId} does not belong to this company.");
        }

        IQueryable<StockLedger> query = db.StockLedgers
            .Where(s => s.CompanyId == companyId && s.ItemId == itemId);

        // Without a godown, rows from every godown are summed; the opening quantity is added in
        // either case.
        if (godownId.HasValue)
        {
            query = query.Where(s => s.GodownId == godownId.Value);
        }

        // Grouping on a constant gets both sums in one query; with no ledger rows there is no
        // group, so movements is null and both sums fall back to zero. Example: opening 10, in 5,
        // out 3 gives 12.
        var movements = await query
            .GroupBy(_ => 1)
            .Select(g => new { QtyIn = g.Sum(s => s.QtyIn), QtyOut = g.Sum(s => s.QtyOut) })
            .FirstOrDefaultAsync(cancellationToken);

        return opening.GetValueOrDefault() + (movements?.QtyIn ?? 0m) - (movements?.QtyOut ?? 0m);
    }

    public async Task<decimal> MoveStockOutAsync(StockMovement movement, NegativeStockPolicy negativeStockPolicy, CancellationToken cancellationToken = default)
    {
        var onHand = await GetStockOnHandAsync(movement.CompanyId, movement.ItemId, movement.GodownId, cancellationToken);
        // Example: on hand 4 and qty 6 give -2; Block throws, and any other policy records the row
        // and returns -2.
        var after = onHand - movement.Qty;
        if (after < 0m && negativeStockPolicy == NegativeStockPolicy.Block)
        {
            throw new AccountingException("NEGATIVE_STOCK", $"Not enough stock for item #{movement.ItemId} (available {onHand:F3}, requested {movement.Qty:F3}).");
        }

        db.StockLedgers.Add(new StockLedger
        {
            CompanyId = movement.CompanyId,
            ItemId = movement.ItemId,
            GodownId = movement.GodownId,
            TxnType = movement.TxnType,
            QtyOut = movement.Qty,
            Rate = movement.Rate,
            ReferenceType = movement.ReferenceType,
            ReferenceId = movement.ReferenceId,
            TxnDate = movement.TxnDate,
            CreatedBy = movement.UserId,
            CreatedAt = DateTime.UtcNow
        });

        // Saving here stores the row before the new balance is returned.
        await db.SaveChangesAsync(cancellationToken);

        return after;
    }

    /// <summary>
    /// Unlike stock-out, this adds the row without the item ownership lookup or any balance check.
    /// </summary>
    public async Task MoveStockInAsync(StockMovement movement, CancellationToken cancellationToken = default)
    {
        db.StockLedgers.Add(new StockLedger
        {
            CompanyId = movement.CompanyId,
            ItemId = movement.ItemId,
            GodownId = movement.GodownId,
            TxnType = movement.TxnType,
            QtyIn = movement.Qty,
            Rate = movement.Rate,
            ReferenceType = movement.ReferenceType,
            ReferenceId = movement.ReferenceId,
            TxnDate = movement.TxnDate,
            CreatedBy = movement.UserId,
            CreatedAt = DateTime.UtcNow
        });

        await db.SaveChangesAsync(cancellationToken);
    }
}
