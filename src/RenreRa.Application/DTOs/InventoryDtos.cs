/*
 * Records for stock adjustments and stock transfers between godowns, from create request through
 * posting result to read-back views. Both flows share one pattern: an init-only request with lines
 * and an optional idempotency key, a create result with the new id and an IdempotentReplay flag, a
 * post result with the assigned number, and a header-plus-items view whose status is a
 * VoucherStatus.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Application.DTOs.Inventory;

public sealed record AdjustmentLineInput
{
    public long ItemId { get; init; }
    public decimal Qty { get; init; }
    /// <summary>
    /// The direction is set for each line, so one adjustment can move different items in opposite
    /// directions.
    /// </summary>
    public AdjustmentDirection Direction { get; init; }
    /// <summary>
    /// Nullable, so a line may leave out a rate.
    /// </summary>
    public decimal? Rate { get; init; }
}

public sealed record CreateStockAdjustmentRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public DateOnly AdjustmentDate { get; init; }
    public long GodownId { get; init; }
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<AdjustmentLineInput> Lines { get; init; } = new();
    public string? IdempotencyKey { get; init; }
}

public sealed record CreateStockAdjustmentResult(long Id, bool IdempotentReplay);

public sealed record PostStockAdjustmentResult(long AdjustmentId, string AdjustmentNumber);

public sealed record StockAdjustmentDto(long Id, string AdjustmentNumber, DateOnly AdjustmentDate, long GodownId, string GodownName, string Reason, VoucherStatus Status);

public sealed record StockAdjustmentItemDto(long ItemId, string ItemName, string ItemCode, string UnitShortName, AdjustmentDirection Direction, decimal Qty, decimal? Rate);

public sealed record StockAdjustmentWithItemsDto(StockAdjustmentDto Adjustment, List<StockAdjustmentItemDto> Items);

/// <summary>
/// Carries only item and quantity, with no rate or direction, because a transfer just moves stock
/// from one godown to another.
/// </summary>
public sealed record TransferLineInput
{
    public long ItemId { get; init; }
    public decimal Qty { get; init; }
}

public sealed record CreateStockTransferRequest
{
    public long CompanyId { get; init; }
    public long FinancialYearId { get; init; }
    public DateOnly TransferDate { get; init; }
    public long FromGodownId { get; init; }
    public long ToGodownId { get; init; }
    public string? Narration { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<TransferLineInput> Lines { get; init; } = new();
    public string? IdempotencyKey { get; init; }
}

public sealed record CreateStockTransferResult(long Id, bool IdempotentReplay);

public sealed record PostStockTransferResult(long TransferId, string TransferNumber);

public sealed record StockTransferDto(long Id, string TransferNumber, DateOnly TransferDate, long FromGodownId, string FromGodownName, long ToGodownId, string ToGodownName, VoucherStatus Status, string? Narration);

public sealed record StockTransferItemDto(long ItemId, string ItemName, string ItemCode, string UnitShortName, decimal Qty);

public sealed record StockTransferWithItemsDto(StockTransferDto Transfer, List<StockTransferItemDto> Items);
