/*
 * Query filters for the day book, bank book, generic registers, date-range reports and stock
 * ledger.
 */
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>Date-range + voucher-type + status filter for the day book.</summary>
public sealed class DayBookFilterViewModel
{
    /// <summary>
    /// Every filter value in these models is nullable, so a field left off the request stays null
    /// rather than taking a default date, id or status.
    /// </summary>
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public string? VoucherTypeCode { get; init; }
    public VoucherStatus? Status { get; init; }
}

public sealed class BankBookFilterViewModel
{
    public long? BankLedgerId { get; init; }
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}

/// <summary>
/// Same shape as the day book filter without the voucher type.
/// </summary>
public sealed class RegisterFilterViewModel
{
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public VoucherStatus? Status { get; init; }
}

public sealed class DateRangeFilterViewModel
{
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}

public sealed class StockLedgerFilterViewModel
{
    public long? ItemId { get; init; }
    public long? GodownId { get; init; }
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
}
