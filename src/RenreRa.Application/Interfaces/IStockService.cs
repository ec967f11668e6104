/*
 * Moves one StockMovement out of or into stock; only the outward move takes a NegativeStockPolicy
 * and returns a decimal.
 */
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

public interface IStockService
{
    Task<decimal> MoveStockOutAsync(StockMovement movement, NegativeStockPolicy negativeStockPolicy, CancellationToken cancellationToken = default);
    Task MoveStockInAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
