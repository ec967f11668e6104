/*
 * Runs the year-end workflow for one company's financial year: integrity checks before closing,
 * closing and reopening, carrying balance-sheet balances into the next year, period locks, and a
 * combined year-end summary. The methods that work on a year first load it through
 * GetFinancialYearEntityAsync, which matches both the year id and the company.
 * CloseFinancialYearAsync depends on GetPreCloseCheckAsync, and so does the audit report.
 * CarryForwardOpeningBalancesAsync uses LedgerNatureMapAsync to decide which ledgers carry over,
 * then reads each ledger's closing balance. Every state change is saved through the shared
 * FinanceDbContext first and only then written to the audit log.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.Reporting;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.DTOs.YearEnd;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class YearEndService : IYearEndService
{
    private readonly FinanceDbContext db;
    private readonly IReportingService reporting;
    private readonly IAccountingReportService accountingReports;
    private readonly IGstRegisterService gstRegister;
    private readonly IStatutoryService statutory;
    private readonly IOutstandingService outstanding;
    private readonly IAuditService audit;

    public YearEndService(
        FinanceDbContext dbContext,
        IReportingService reporting,
        IAccountingReportService accountingReports,
        IGstRegisterService gstRegister,
        IStatutoryService statutory,
        IOutstandingService outstanding,
        IAuditService audit)
    {
        db = dbContext;
        this.reporting = reporting;
        this.accountingReports = accountingReports;
        this.gstRegister = gstRegister;
        this.statutory = statutory;
        this.outstanding = outstanding;
        this.audit = audit;
    }

    /// <summary>
    /// Filters on both the year id and the company, so a year id that belongs to another company is
    /// reported as NOT_FOUND rather than returned.
    /// </summary>
    private async Task<FinancialYear> GetFinancialYearEntityAsync(long companyId, long financialYearId, CancellationToken cancellationToken)
        => await db.FinancialYears.FirstOrDefaultAsync(fy => fy.Id == financialYearId && fy.CompanyId == companyId, cancellationToken)
           ?? throw new AccountingException("NOT_FOUND", "Financial year not found.");

    private static FinancialYearDto ToDto(FinancialYear fy) => new(fy.Id, fy.Code, fy.StartDate, fy.EndDate, fy.IsClosed);

    public async Task<PreCloseCheckDto> GetPreCloseCheckAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        FinancialYear fy = await GetFinancialYearEntityAsync(companyId, financialYearId, cancellationToken);
        // Diagnostics are taken as of the year's end date and copied into a mutable list so the
        // local checks below can append to them.
        IReadOnlyList<DiagnosticProblemDto> diagnostics = await reporting.GetFinancialDiagnosticsAsync(companyId, financialYearId, fy.EndDate, cancellationToken);
        List<DiagnosticProblemDto> problems = diagnostics.ToList();

        // Only Draft vouchers of this company and year are counted, and they produce a single
        // Critical problem whatever the count, which blocks closing.
        int draftVoucherCount = await db.Vouchers.CountAsync(
            v => v.CompanyId == companyId && v.FinancialYearId == financialYearId && v.Status == VoucherStatus.Draft,
            cancellationToken);
        if (draftVoucherCount > 0)
        {
            problems.Add(new DiagnosticProblemDto(
                "Draft vouchers exist",
                $"{draftVoucherCount} draft voucher(s)",
                DiagnosticImpact.Critical,
                "Post or cancel every draft voucher before closing the year."));
        }

        // Bank lines are filtered by company and status only, not by year or date, so any
        // Unmatched or Suggested line raises a warning; grouping gives one warning per bank
        // ledger.
        var pendingReconByBank = await db.BankStatementLines
            .Where(bl => bl.CompanyId == companyId &&
                         (bl.Status == BankStatementLineStatus.Unmatched || bl.Status == BankStatementLineStatus.Suggested))
            .GroupBy(bl => bl.BankLedgerId)
            .Select(g => new { BankLedgerId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        if (pendingReconByBank.Count > 0)
        {
            // Fetches names only for the ledgers that appear in the groups; a missing ledger
            // yields a null name, so the detail reads like ": 3 line(s)".
            var bankLedgers = await db.Ledgers
                .Where(l => pendingReconByBank.Select(r => r.BankLedgerId).Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);
            foreach (var row in pendingReconByBank)
            {
                problems.Add(new DiagnosticProblemDto(
                    "Unresolved bank reconciliation lines",
                    $"{bankLedgers.GetValueOrDefault(row.BankLedgerId)}: {row.Count} line(s)",
                    DiagnosticImpact.Warning,
                    "Match, exclude, or record as a bank charge before closing."));
            }
        }

        // CanClose is true when no problem is Critical, so warnings never block closing, and an
        // empty list allows it.
        return new PreCloseCheckDto(ToDto(fy), problems, problems.All(p => p.Impact != DiagnosticImpact.Critical));
    }

    public async Task<CloseFinancialYearResultDto> CloseFinancialYearAsync(long companyId, long financialYearId, long userId, string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        FinancialYear fy = await GetFinancialYearEntityAsync(companyId, financialYearId, cancellationToken);
        if (fy.IsClosed)
        {
            throw new AccountingException("INVALID_STATE", "This financial year is already closed.");
        }

        // Runs the full check again at close time, so the result does not depend on an earlier
        // check the caller may have run.
        PreCloseCheckDto check = await GetPreCloseCheckAsync(companyId, financialYearId, cancellationToken);
        if (!check.CanClose)
        {
            // Only the Critical problem titles go into the exception message, joined with "; ".
            string criticalProblems = string.Join("; ", check.Problems.Where(p => p.Impact == DiagnosticImpact.Critical).Select(p => p.Problem));
            throw new AccountingException("CRITICAL_INTEGRITY_ISSUES", $"Cannot close — unresolved critical issues: {criticalProblems}");
        }

        // The closed flag is saved before the audit entry is written, so if audit logging throws,
        // the year stays closed with no log entry.
        fy.IsClosed = true;
        fy.ClosedBy = userId;
        fy.ClosedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await audit.LogAsync(userId, "close", "financial_year", financialYearId, null, new { action = "closed" }, null, ipAddress, null, companyId, cancellationToken);

        return new CloseFinancialYearResultDto(financialYearId, true);
    }

    public async Task<ReopenFinancialYearResultDto> ReopenFinancialYearAsync(long companyId, long financialYearId, long userId, string reason, string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        FinancialYear fy = await GetFinancialYearEntityAsync(companyId, financialYearId, cancellationToken);
        // Reopening needs no pre-check; the reason is stored only in the audit payload, not on the
        // year entity.
        if (!fy.IsClosed)
        {
            throw new AccountingException("INVALID_STATE", "This financial year is not closed.");
        }

        fy.IsClosed = false;
        fy.ReopenedBy = userId;
        fy.ReopenedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await audit.LogAsync(userId, "reopen", "financial_year", financialYearId, null, new { action = "reopened", reason }, null, ipAddress, null, companyId, cancellationToken);

        return new ReopenFinancialYearResultDto(financialYearId, true);
    }

    /// <summary>One query for the company's account group id -> effective AccountNature map;
    /// a group's own AccountNature wins, else the parent group chain's.</summary>
    private async Task<Dictionary<long, AccountNature?>> LedgerNatureMapAsync(long companyId, CancellationToken cancellationToken)
    {
        // All of the company's groups are loaded in one query and resolved in memory, so the
        // parent chains cost no further database trips.
        var groups = await db.AccountGroups
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.ParentGroupId, g.Nature })
            .ToListAsync(cancellationToken);
        var byId = groups.ToDictionary(g => g.Id);
        Dictionary<long, AccountNature?> cache = new();

        // Memoized recursive lookup: an unknown id gives null, and so does a chain that ends
        // without any Nature. For example, if group 5 has no Nature and its parent 2 is Asset,
        // Resolve(5) returns Asset and caches it for both ids.
        AccountNature? Resolve(long id)
        {
            if (cache.TryGetValue(id, out AccountNature? cached))
            {
                return cached;
            }

            if (!byId.TryGetValue(id, out var node))
            {
                return null;
            }

            AccountNature? resolved;
            if (node.Nature is not null)
            {
                resolved = node.Nature;
            }
            else
            {
                resolved = node.ParentGroupId is null ? null : Resolve(node.ParentGroupId.Value);
            }

            cache[id] = resolved;
            return resolved;
        }

        // Resolving every group fills the cache with all of them, so the returned map can be
        // looked up by any group id.
        foreach (var group in groups)
        {
            Resolve(group.Id);
        }

        return cache;
    }

    public async Task<CarryForwardResultDto> CarryForwardOpeningBalancesAsync(long companyId, long fromFinancialYearId, long toFinancialYearId, long userId, CancellationToken cancellationToken = default)
    {
        FinancialYear fromFy = await GetFinancialYearEntityAsync(companyId, fromFinancialYearId, cancellationToken);
        FinancialYear toFy = await GetFinancialYearEntityAsync(companyId, toFinancialYearId, cancellationToken);

        // Any opening-balance row for the target year, carried forward or not, blocks the
        // carry-forward, so it cannot run twice.
        bool alreadyExists = await db.LedgerOpeningBalances.AnyAsync(ob => ob.FinancialYearId == toFinancialYearId, cancellationToken);
        if (alreadyExists)
        {
            throw new AccountingException("ALREADY_CARRIED_FORWARD", "Opening balances already exist for the target financial year.");
        }

        // Only active ledgers are considered; inactive ledgers carry nothing forward even if they
        // have a balance.
        var ledgers = await db.Ledgers
            .Where(l => l.CompanyId == companyId && l.IsActive)
            .Select(l => new { l.Id, l.AccountGroupId })
            .ToListAsync(cancellationToken);
        Dictionary<long, AccountNature?> natureMap = await LedgerNatureMapAsync(companyId, cancellationToken);

        List<(long ledgerId, decimal amount, BalanceType balanceType)> carried = new();
        foreach (var ledger in ledgers)
        {
            // Ledgers whose group is missing or has no resolved Nature are skipped along with
            // every nature other than Asset, Liability and Equity, so income and expense ledgers
            // start the new year at zero.
            AccountNature? nature = natureMap.GetValueOrDefault(ledger.AccountGroupId);
            if (nature is not (AccountNature.Asset or AccountNature.Liability or AccountNature.Equity))
            {
                continue;
            }

            // One report call per qualifying ledger, taking the closing balance as of the source
            // year's end date.
            LedgerReportDto report = await accountingReports.GetLedgerReportAsync(companyId, fromFinancialYearId, ledger.Id, null, fromFy.EndDate, cancellationToken);
            if (report.Closing.Amount == 0)
            {
                continue;
            }

            // A Side of "Dr" maps to Debit and any other value maps to Credit; the amount is used
            // as the report gives it.
            carried.Add((ledger.Id, report.Closing.Amount, report.Closing.Side == "Dr" ? BalanceType.Debit : BalanceType.Credit));
        }

        // FirstAsync throws if the company row is missing, after the per-ledger reports have
        // already run.
        Company company = await db.Companies.FirstAsync(c => c.Id == companyId, cancellationToken);
        decimal? plNetProfit = null;
        // Profit for the year is folded in only when a retained earnings ledger is set; otherwise
        // plNetProfit stays null and no profit is carried.
        if (company.RetainedEarningsLedgerId is { } reLedgerId)
        {
            ProfitAndLossDto pl = await accountingReports.GetProfitAndLossAsync(companyId, fromFinancialYearId, fromFy.EndDate, cancellationToken);
            decimal netProfit = pl.NetProfit;
            if (netProfit != 0)
            {
                int existingIdx = carried.FindIndex(c => c.ledgerId == reLedgerId);
                if (existingIdx >= 0)
                {
                    var existing = carried[existingIdx];
                    // Works with credit as positive: for a Debit 1,000 balance and a net profit of
                    // 1,500, signed is -1,000 + 1,500 = 500, so the ledger carries Credit 500.
                    decimal signed = (existing.balanceType == BalanceType.Credit ? existing.amount : -existing.amount) + netProfit;
                    carried[existingIdx] = (existing.ledgerId, Math.Abs(signed), signed >= 0 ? BalanceType.Credit : BalanceType.Debit);
                }
                else
                {
                    // A loss (negative net profit) becomes a Debit row for the absolute amount.
                    carried.Add((reLedgerId, Math.Abs(netProfit), netProfit >= 0 ? BalanceType.Credit : BalanceType.Debit));
                }

                plNetProfit = netProfit;
            }
        }

        // Each row is marked IsCarriedForward and all rows are saved together in the single
        // SaveChangesAsync below.
        foreach (var (ledgerId, amount, balanceType) in carried)
        {
            db.LedgerOpeningBalances.Add(new LedgerOpeningBalance
            {
                CompanyId = companyId,
                FinancialYearId = toFinancialYearId,
                LedgerId = ledgerId,
                Amount = amount,
                BalanceType = balanceType,
                IsCarriedForward = true
            });
        }

        await db.SaveChangesAsync(cancellationToken);
        await audit.LogAsync(userId, "create", "financial_year", toFinancialYearId, null, new { action = "opening_balance_carry_forward", fromFinancialYearId, count = carried.Count, plNetProfit }, null, null, null, companyId, cancellationToken);

        // The trial balance of the target year at its start date is only reported as Balanced; the
        // rows stay saved even when it is false.
        TrialBalanceDto verify = await accountingReports.GetTrialBalanceAsync(companyId, toFinancialYearId, toFy.StartDate, cancellationToken);
        return new CarryForwardResultDto(carried.Count, plNetProfit, verify.Balanced);
    }

    public async Task<long> LockPeriodAsync(long companyId, long financialYearId, DateOnly periodStart, DateOnly periodEnd, long userId, CancellationToken cancellationToken = default)
    {
        // The lock row is saved as given; this method makes no check on the dates or on whether
        // the year exists.
        PeriodLock lockRow = new()
        {
            CompanyId = companyId,
            FinancialYearId = financialYearId,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            LockedBy = userId,
            LockedAt = DateTime.UtcNow
        };
        db.PeriodLocks.Add(lockRow);
        await db.SaveChangesAsync(cancellationToken);
        // lockRow.Id is read after SaveChangesAsync so that the audit entry and return value get
        // the id the database assigned.
        await audit.LogAsync(userId, "create", "period_lock", lockRow.Id, null, new { periodStart, periodEnd }, null, null, null, companyId, cancellationToken);
        return lockRow.Id;
    }

    public async Task UnlockPeriodAsync(long lockId, long userId, CancellationToken cancellationToken = default)
    {
        // Looked up by lock id alone; the company for the audit entry comes from the row itself.
        PeriodLock lockRow = await db.PeriodLocks.FirstOrDefaultAsync(pl => pl.Id == lockId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Period lock not found.");
        // Unlocking marks the row inactive and records who unlocked it instead of deleting it, so
        // the lock history remains.
        lockRow.IsActive = false;
        lockRow.UnlockedBy = userId;
        lockRow.UnlockedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        await audit.LogAsync(userId, "update", "period_lock", lockId, null, new { action = "unlocked" }, null, null, null, lockRow.CompanyId, cancellationToken);
    }

    /// <summary>
    /// Returns every lock for the company, active and inactive, newest period start first.
    /// </summary>
    public async Task<IReadOnlyList<PeriodLockDto>> ListPeriodLocksAsync(long companyId, CancellationToken cancellationToken = default)
        => await db.PeriodLocks
            .Where(pl => pl.CompanyId == companyId)
            .OrderByDescending(pl => pl.PeriodStart)
            .Select(pl => new PeriodLockDto(pl.Id, pl.CompanyId, pl.FinancialYearId, pl.PeriodStart, pl.PeriodEnd, pl.IsActive, pl.LockedBy, pl.LockedAt, pl.UnlockedBy, pl.UnlockedAt))
            .ToListAsync(cancellationToken);

    public async Task<YearEndAuditReportDto> GetYearEndAuditReportAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        FinancialYear fy = await GetFinancialYearEntityAsync(companyId, financialYearId, cancellationToken);
        // Every dated report below uses the year's end date so that the figures agree with one
        // another.
        DateOnly asOf = fy.EndDate;

        TrialBalanceDto trialBalance = await accountingReports.GetTrialBalanceAsync(companyId, financialYearId, asOf, cancellationToken);
        ProfitAndLossDto profitAndLoss = await accountingReports.GetProfitAndLossAsync(companyId, financialYearId, asOf, cancellationToken);
        BalanceSheetDto balanceSheet = await accountingReports.GetBalanceSheetAsync(companyId, financialYearId, asOf, cancellationToken);
        // The stock valuation call takes no year or date, unlike the other reports here.
        StockValuationReportDto stockValuation = await reporting.GetStockValuationReportAsync(companyId, cancellationToken);
        GstRegisterResult gstRegisterResult = await gstRegister.GetGstRegisterAsync(companyId, financialYearId, null, null, cancellationToken);
        IReadOnlyList<TdsReportRowDto> tdsReport = await statutory.GetTdsReportAsync(companyId, financialYearId, null, null, cancellationToken);
        IReadOnlyList<TcsReportRowDto> tcsReport = await statutory.GetTcsReportAsync(companyId, financialYearId, null, null, cancellationToken);
        // Reuses the pre-close check so the report lists the same problems that would block or
        // warn at close.
        PreCloseCheckDto preClose = await GetPreCloseCheckAsync(companyId, financialYearId, cancellationToken);
        IReadOnlyList<PartyInvoiceOutstandingDto> receivables = await outstanding.ListCustomerOutstandingAsync(companyId, financialYearId, null, false, null, cancellationToken);
        IReadOnlyList<PartyInvoiceOutstandingDto> payables = await outstanding.ListSupplierOutstandingAsync(companyId, financialYearId, null, false, null, cancellationToken);

        // Lists are summed here, so an empty list gives 0; the GST tax figure is CGST + SGST +
        // IGST from the register totals.
        return new YearEndAuditReportDto(
            ToDto(fy),
            trialBalance,
            profitAndLoss,
            balanceSheet,
            stockValuation.Rows.Sum(r => r.Value),
            receivables.Sum(r => r.Outstanding),
            payables.Sum(r => r.Outstanding),
            gstRegisterResult.Totals.Taxable,
            gstRegisterResult.Totals.Cgst + gstRegisterResult.Totals.Sgst + gstRegisterResult.Totals.Igst,
            tdsReport.Sum(r => r.TdsAmount),
            tcsReport.Sum(r => r.TcsAmount),
            preClose.Problems);
    }
}
