/*
 * Builds read-only finance reports for one company: a day book of voucher entries, bank and cash
 * books, and a stock valuation report. The day book queries the database context directly, then
 * makes a second query for the names of voucher creators. Bank and cash books are taken from the
 * accounting report service. The bank book also adds the statement balance and difference from the
 * reconciliation service. Stock valuation asks the valuation service about each active item in
 * turn and keeps only items with a nonzero quantity.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed partial class ReportingService : IReportingService
{
    private readonly FinanceDbContext _db;
    private readonly IAccountingReportService _accountingReports;
    private readonly IBankReconciliationService _bankReconciliation;
    private readonly IOutstandingService _outstanding;
    private readonly IValuationService _valuation;

    public ReportingService(
        FinanceDbContext dbContext,
        IAccountingReportService accountingReports,
        IBankReconciliationService bankReconciliation,
        IOutstandingService outstanding,
        IValuationService valuation)
    {
        _db = dbContext;
        _accountingReports = accountingReports;
        _bankReconciliation = bankReconciliation;
        _outstanding = outstanding;
        _valuation = valuation;
    }

    public async Task<IReadOnlyList<DayBookLineDto>> GetDayBookAsync(
        long companyId, long financialYearId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        string? voucherTypeCode = null, VoucherStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        // These are inner joins, so an entry whose voucher, voucher type or ledger row is missing
        // is dropped. Company and financial year are matched on the entry row.
        var query = from e in _db.VoucherEntries
                    join v in _db.Vouchers on e.VoucherId equals v.Id
                    join vt in _db.VoucherTypes on v.VoucherTypeId equals vt.Id
                    join p in _db.Ledgers on e.LedgerId equals p.Id
                    where e.CompanyId == companyId && e.FinancialYearId == financialYearId
                    select new { e, v, vt, LedgerName = p.Name };

        // Each optional filter is added only when given, so null arguments widen the query; both
        // date bounds are inclusive.
        if (fromDate.HasValue)
            query = query.Where(x => x.e.VoucherDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(x => x.e.VoucherDate <= toDate.Value);
        // A blank or whitespace-only code means no voucher type filter is applied.
        if (!string.IsNullOrWhiteSpace(voucherTypeCode))
            query = query.Where(x => x.vt.Code == voucherTypeCode);
        if (status.HasValue)
            query = query.Where(x => x.v.Status == status.Value);

        // Ordering by date, then voucher id, then entry id keeps each voucher's lines together and
        // gives a stable order within a day.
        var rows = await query
            .OrderBy(x => x.e.VoucherDate).ThenBy(x => x.v.Id).ThenBy(x => x.e.Id)
            .ToListAsync(cancellationToken);

        // Creator names are fetched in one query for the distinct ids rather than one query per
        // row. GetValueOrDefault yields null for a creator id with no matching user.
        var userIds = rows.Select(x => x.v.CreatedBy).Distinct().ToList();
        var userNames = await _db.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        return rows.Select(r => new DayBookLineDto(
            r.e.VoucherDate,
            r.e.EntryType,
            r.e.Amount,
            r.e.Narration,
            r.v.Id,
            r.v.VoucherNumber,
            r.v.Narration,
            r.v.Status,
            r.vt.Name,
            r.vt.Code,
            r.LedgerName,
            userNames.GetValueOrDefault(r.v.CreatedBy))).ToList();
    }

    public async Task<BankBookDto> GetBankBookAsync(
        long companyId, long financialYearId, long bankLedgerId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var ledgerReport = await _accountingReports.GetLedgerReportAsync(
            companyId, financialYearId, bankLedgerId, fromDate, toDate, cancellationToken);

        // Without a toDate, reconciliation is taken as of today's UTC date, while the ledger
        // report gets an open end date.
        var asOf = toDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var reconciliation = await _bankReconciliation.GetReconciliationReportAsync(
            companyId, financialYearId, bankLedgerId, asOf, cancellationToken);

        return new BankBookDto(ledgerReport, reconciliation.StatementBalance, reconciliation.Difference);
    }

    public async Task<StockValuationReportDto> GetStockValuationReportAsync(
        long companyId, CancellationToken cancellationToken = default)
    {
        // If no company matches, FirstOrDefaultAsync returns the default value of the method's
        // type rather than throwing.
        var method = await _db.Companies
            .Where(c => c.Id == companyId)
            .Select(c => c.StockValuationMethod)
            .FirstOrDefaultAsync(cancellationToken);

        var items = await _db.Items
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .OrderBy(i => i.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<StockValuationRowDto>();
        foreach (var item in items)
        {
            // This makes one awaited call per item, in name order, so the calls run one after
            // another.
            var summary = await _valuation.GetValuationSummaryAsync(companyId, item.Id, null, cancellationToken);
            // Only a quantity of exactly zero is skipped; negative quantities still produce a row.
            if (summary.Qty != 0)
                rows.Add(new StockValuationRowDto(item.Id, item.Code, item.Name, summary.Qty, summary.Value, summary.AvgRate));
        }

        return new StockValuationReportDto(method, rows);
    }

    /// <summary>
    /// The cash book is the plain ledger report for the cash ledger and carries no reconciliation
    /// data.
    /// </summary>
    public Task<LedgerReportDto> GetCashBookAsync(
        long companyId, long financialYearId, long cashLedgerId,
        DateOnly? fromDate = null, DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        return _accountingReports.GetLedgerReportAsync(
            companyId, financialYearId, cashLedgerId, fromDate, toDate, cancellationToken);
    }
}
