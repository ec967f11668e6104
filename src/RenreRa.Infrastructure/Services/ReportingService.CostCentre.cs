/*
 * Builds a per-cost-centre profit report for one company and financial year from posted voucher
 * entries on income and expense ledgers. Active centres are loaded in name order, then two
 * aggregate queries run for each centre.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    public async Task<IReadOnlyList<CostCentreReportRowDto>> GetCostCentreReportAsync(
        long companyId,
        long financialYearId,
        CancellationToken cancellationToken = default)
    {
        // Inactive centres are skipped along with their entries; with no active centres the result
        // is an empty list.
        var centres = await _db.CostCentres.Where(c => c.CompanyId == companyId && c.IsActive).OrderBy(c => c.Name).ToListAsync(cancellationToken);
        var rows = new List<CostCentreReportRowDto>();
        foreach (var cc in centres)
        {
            // Income credits add and debits subtract: credits of 500 and a debit of 100 give 400.
            var income = await _db.VoucherEntries.Where(ve => ve.CompanyId == companyId && ve.FinancialYearId == financialYearId && ve.Status == VoucherStatus.Posted && ve.CostCentreId == cc.Id)
                .Join(_db.Ledgers, ve => ve.LedgerId, l => l.Id, (ve, l) => new { ve, l })
                .Where(x => x.l.LedgerType == LedgerType.Income).SumAsync(x => x.ve.EntryType == BalanceType.Credit ? x.ve.Amount : -x.ve.Amount, cancellationToken);
            // Expense mirrors income, so debits add and credits subtract.
            var expense = await _db.VoucherEntries.Where(ve => ve.CompanyId == companyId && ve.FinancialYearId == financialYearId && ve.Status == VoucherStatus.Posted && ve.CostCentreId == cc.Id)
                .Join(_db.Ledgers, ve => ve.LedgerId, l => l.Id, (ve, l) => new { ve, l })
                .Where(x => x.l.LedgerType == LedgerType.Expense).SumAsync(x => x.ve.EntryType == BalanceType.Debit ? x.ve.Amount : -x.ve.Amount, cancellationToken);
            // Net is income minus expense: 400 income and 150 expense give 250.
            rows.Add(new CostCentreReportRowDto(cc.Id, cc.Name, income, expense, income - expense));
        }
        return rows;
    }
}
