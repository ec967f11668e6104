/*
 * Builds an expense analysis for one company and financial year. Debit postings on expense
 * ledgers, optionally limited to a date range, are read from the database along with their ledger
 * and account group names. They are then totalled in memory, once per ledger and once per calendar
 * month, and returned with a grand total.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class AnalyticsService : IAnalyticsService
{
    public async Task<ExpenseAnalysisDto> GetExpenseAnalysisAsync(long companyId, long financialYearId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        // Only posted debit postings count as spending here, leaving out cancelled vouchers and their reversals.
        IQueryable<VoucherEntry> entries = StandingVoucherEntries
            .Where(ve => ve.CompanyId == companyId && ve.FinancialYearId == financialYearId && ve.Status == VoucherStatus.Posted && ve.EntryType == BalanceType.Debit);

        // Both date bounds are inclusive, and a null bound leaves that side open.
        if (fromDate.HasValue)
        {
            entries = entries.Where(ve => ve.VoucherDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            entries = entries.Where(ve => ve.VoucherDate <= toDate.Value);
        }

        // Inner joins drop entries without a matching ledger or account group, and ToListAsync
        // runs the query so both groupings below reuse one result set.
        var flattened = await entries.Join(_dbContext.Ledgers, ve => ve.LedgerId, l => l.Id, (ve, l) => new
        {
            ve,
            l,
        })
        .Where(x => x.l.LedgerType == LedgerType.Expense)
        .Join(_dbContext.AccountGroups,
            x => x.l.AccountGroupId,
            ag => ag.Id,
            (x, ag) => new
            {
                x.ve.Amount,
                x.ve.VoucherDate,
                LedgerId = x.l.Id,
                LedgerName = x.l.Name,
                GroupName = ag.Name,
            })
        .ToListAsync(cancellationToken);

        var grouped = flattened.GroupBy(r => new
        {
            r.LedgerId,
            r.LedgerName,
            r.GroupName,
        }).Select(g => new ExpenseByLedgerDto(
                g.Key.LedgerId,
                g.Key.LedgerName,
                g.Key.GroupName,
                g.Sum(x => x.Amount))).OrderByDescending(r => r.Amount).ToList();

        // Zero-padded keys such as "2024-03" make a plain string sort chronological.
        var month = flattened.GroupBy(r => $"{r.VoucherDate.Year:D4}-{r.VoucherDate.Month:D2}").Select(g => new ExpenseMonthlyTrendDto(g.Key, g.Sum(x => x.Amount))).OrderBy(r => r.Month).ToList();

        // Empty input yields empty lists and a zero total.
        return new ExpenseAnalysisDto(grouped, month, grouped.Sum(r => r.Amount));
    }
}
