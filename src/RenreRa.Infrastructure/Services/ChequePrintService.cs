/*
 * Stores and reads cheque print layouts keyed by bank ledger id: positions for the date, payee,
 * amount in words and figures and AcPayee, plus cheque width and height. Reads map entities to
 * DTOs through ToDto; the upsert loads or creates the row, overwrites every field, then saves.
 */
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

public sealed class ChequePrintService : IChequePrintService
{
    private readonly FinanceDbContext _dbContext;

    public ChequePrintService(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Returns null when the ledger has no config; if several rows match, the first one returned is
    /// used.
    /// </summary>
    public async Task<ChequePrintConfigDto?> GetConfigAsync(long bankLedgerId, CancellationToken cancellationToken = default)
    {
        var c = await _dbContext.ChequePrintConfigs
            .FirstOrDefaultAsync(c => c.BankLedgerId == bankLedgerId, cancellationToken);

        return c is null ? null : ToDto(c);
    }

    /// <summary>
    /// Ledgers without a config are left out, and an empty id list gives an empty dictionary.
    /// ToDictionary throws if two rows share a ledger id.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, ChequePrintConfigDto>> GetConfigsByBankLedgerIdsAsync(
        IReadOnlyList<long> bankLedgerIds,
        CancellationToken cancellationToken = default)
    {
        // EF Core turns Contains on the id list into an IN filter, so one query loads all the
        // configs.
        var list = await _dbContext.ChequePrintConfigs
            .Where(c => bankLedgerIds.Contains(c.BankLedgerId))
            .ToListAsync(cancellationToken);

        return list.ToDictionary(c => c.BankLedgerId, ToDto);
    }

    public async Task UpsertConfigAsync(long bankLedgerId, UpsertChequePrintConfigRequest request, CancellationToken cancellationToken = default)
    {
        var existing = await _dbContext.ChequePrintConfigs
            .FirstOrDefaultAsync(c => c.BankLedgerId == bankLedgerId, cancellationToken);

        // With no row, a new tracked entity is added, so the same SaveChangesAsync inserts it.
        if (existing is null)
        {
            existing = new ChequePrintConfig { BankLedgerId = bankLedgerId };
            _dbContext.ChequePrintConfigs.Add(existing);
        }

        // Every field is overwritten, so a field left at its default in the request replaces the
        // stored value.
        existing.DateX = request.DateX;
        existing.DateY = request.DateY;
        existing.PayeeX = request.PayeeX;
        existing.PayeeY = request.PayeeY;
        existing.AmountWordsX = request.AmountWordsX;
        existing.AmountWordsY = request.AmountWordsY;
        existing.AmountWordsLine2Y = request.AmountWordsLine2Y;
        existing.AmountFiguresX = request.AmountFiguresX;
        existing.AmountFiguresY = request.AmountFiguresY;
        existing.AcPayeeX = request.AcPayeeX;
        existing.AcPayeeY = request.AcPayeeY;
        existing.ChequeWidthMm = request.ChequeWidthMm;
        existing.ChequeHeightMm = request.ChequeHeightMm;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Arguments must stay in the order of the DTO's positional constructor.
    /// </summary>
    private static ChequePrintConfigDto ToDto(ChequePrintConfig c) => new(
        c.BankLedgerId, c.DateX, c.DateY, c.PayeeX, c.PayeeY,
        c.AmountWordsX, c.AmountWordsY, c.AmountWordsLine2Y, c.AmountFiguresX, c.AmountFiguresY,
        c.AcPayeeX, c.AcPayeeY, c.ChequeWidthMm, c.ChequeHeightMm);
}
