/*
 * Contract for cheque print settings kept per bank ledger: read one, which may be null, read many
 * at once keyed by bank ledger id, and create or update one.
 */
using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Application.Interfaces;

public interface IChequePrintService
{
    Task<ChequePrintConfigDto?> GetConfigAsync(long bankLedgerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<long, ChequePrintConfigDto>> GetConfigsByBankLedgerIdsAsync(IReadOnlyList<long> bankLedgerIds, CancellationToken cancellationToken = default);
    Task UpsertConfigAsync(long bankLedgerId, UpsertChequePrintConfigRequest request, CancellationToken cancellationToken = default);
}
