using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Data;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Project-wide reporting service.
/// </summary>
public sealed class ReportingService : IReportingService
{
    private readonly RenreRaDbContext _db;

    public ReportingService(RenreRaDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Day Book — every voucher's lines for the company and financial
    /// year, optionally limited to a date range, ordered by
    /// (VoucherDate, VoucherId, LineNo).
    ///
    /// Default status scope = "not draft" — drafts aren't real vouchers
    /// and shouldn't appear in any reporting-style listing. Pass an
    /// explicit <paramref name="status"/> to either tighten or override.
    ///
    /// LedgerName is hydrated via a JOIN on the entry's ledger.
    /// CreatedByName uses a separate user lookup keyed by the creators
    /// of the returned vouchers.
    /// </summary>
    public async Task<IReadOnlyList<DayBookLineDto>> GetDayBookAsync(
        long companyId,
        long? financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        VoucherStatus? status,
        string? voucherTypeCode,
        CancellationToken cancellationToken)
    {
        // Optional filters are applied only when given, so the predicates
        // are picked at construction time rather than inside the SQL.
        IQueryable<VoucherEntry> entryQuery = _db.VoucherEntries
            .Where(e => e.CompanyId == companyId
                     && e.FinancialYearId == financialYearId);

        // Both date bounds are inclusive. A fromDate later than toDate returns no lines.
        if (fromDate.HasValue)
            entryQuery = entryQuery.Where(e => e.VoucherDate >= fromDate.Value);

        if (toDate.HasValue)
            entryQuery = entryQuery.Where(e => e.VoucherDate <= toDate.Value);

        // An explicit status replaces the draft exclusion rather than adding to it, so passing
        // Draft returns only drafts. Both sides are compared as their integer values.
        entryQuery = status is null
            ? entryQuery.Where(e => e.Status != VoucherStatus.Draft)
            : entryQuery.Where(e => (int)e.Status == (int)status.Value);

        // Sort key is (VoucherDate, VoucherId, LineNo), so each voucher's lines stay together in
        // line order within a day.
        var orderedEntries = entryQuery
            .OrderBy(e => e.VoucherDate)
            .ThenBy(e => e.VoucherId)
            .ThenBy(e => e.LineNo);

        // These are inner joins, so an entry whose voucher, voucher type or ledger row is missing
        // drops out of the result. A null voucherTypeCode keeps every type.
        var query = orderedEntries
            .Join(
                _db.Vouchers,
                e => e.VoucherId,
                v => v.Id,
                (e, v) => new { e, v })
            .Join(
                _db.VoucherTypes,
                x => x.v.VoucherTypeId,
                vt => vt.Id,
                (x, vt) => new { x.e, x.v, vt })
            .Where(x => voucherTypeCode == null || x.vt.Code == voucherTypeCode)
            .Join(
                _db.Ledgers,
                x => x.e.LedgerId,
                l => l.Id,
                (x, l) => new
                {
                    x.e, x.v, x.vt,
                    LedgerName = l.Name
                });

        var rows = await query.ToListAsync(cancellationToken);

        // Creator ids go to the database as a list, so each user is read once however many lines
        // they created. With no rows the dictionary is simply empty. A creator with no matching
        // user gives a null CreatedByName.
        var userNames = await _db.Users
            .Where(u => rows.Select(r => r.v.CreatedBy).Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        // Narration falls back to the voucher's Remark when the line has none.
        return rows
            .Select(r => new DayBookLineDto(
                VoucherDate: r.v.VoucherDate,
                VoucherNo: r.v.VoucherNo,
                VoucherTypeCode: r.vt.Code,
                VoucherTypeName: r.vt.Name,
                LedgerName: r.LedgerName,
                Narration: r.e.Narration ?? r.v.Remark,
                DrAmount: r.e.Dr,
                CrAmount: r.e.Cr,
                CreatedByName: userNames.TryGetValue(r.v.CreatedBy, out var nm) ? nm : null))
            .ToList();
    }
}
