/*
 * Builds read-only accounting reports for one company and financial year from posted voucher
 * entries and seeded opening balances, and writes nothing back. Every report classifies a ledger
 * by the nature of its account group, which LedgerNatureMapAsync resolves up the group's parent
 * chain. Balances are kept as signed numbers that are positive on the ledger's normal side. The
 * ledger report walks entries in date order to produce running balances, and party outstanding
 * calls it once per ledger. The trial balance covers the active ledgers, and the profit-and-loss
 * and balance-sheet reports reclassify its rows by nature, with the balance sheet also adding net
 * profit.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Read-only financial reports computed from the voucher ledger. All
/// totals and per-party outstanding are derived on demand from Confirmed vouchers +
/// opening balances — there is no maintained balance for a company to drift.
/// </summary>
public sealed class AccountingReportService : IAccountingReportService
{
    /// <summary>
    /// Shared by every query in this service. EF Core contexts do not run concurrent operations, so
    /// every query here is awaited before the next one starts.
    /// </summary>
    private readonly FinanceDbContext _dbContext;

    /// <summary>For a debit-normal ledger (asset / expense) a positive running total
    /// is a debit balance; for a credit-normal ledger (liability / capital / income) it's negated.</summary>
    private static readonly HashSet<AccountNature> DebitNormal = new() { AccountNature.Asset, AccountNature.Expense };

    /// <summary>
    /// The caller supplies the context, and nothing in this class creates or disposes it.
    /// </summary>
    public AccountingReportService(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<LedgerReportDto> GetLedgerReportAsync(
        long companyId,
        long financialYearId,
        long ledgerId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        // The company filter makes a ledger that belongs to another company fail the same way as
        // an id that does not exist.
        var ledger = await _dbContext.Ledgers
            .FirstOrDefaultAsync(l => l.Id == ledgerId && l.CompanyId == companyId, cancellationToken);
        if (ledger is null)
        {
            throw new AccountingException("INVALID_LEDGER", "Ledger not found.");
        }

        var natureMap = await LedgerNatureMapAsync(companyId, cancellationToken);
        // A group absent from the map falls back to Asset, so the ledger counts as debit-normal. A
        // group present in the map but resolved to no nature becomes the enum's default value
        // through GetValueOrDefault().
        bool debitNormal = DebitNormal.Contains(natureMap.GetValueOrDefault(ledger.AccountGroupId, AccountNature.Asset).GetValueOrDefault());

        // Opening: the seeded opening balance for the financial year, plus the year's posted
        // entries dated before fromDate.
        var openingSeed = await _dbContext.LedgerOpeningBalances
            .Where(ob => ob.FinancialYearId == financialYearId && ob.LedgerId == ledgerId)
            .Select(ob => new { ob.Amount, ob.BalanceType })
            .FirstOrDefaultAsync(cancellationToken);
        // With no seed row both sides start at zero. A seed adds only to the side named by its
        // BalanceType.
        decimal openingDebit = openingSeed?.BalanceType == BalanceType.Debit ? openingSeed.Amount : 0m;
        decimal openingCredit = openingSeed?.BalanceType == BalanceType.Credit ? openingSeed.Amount : 0m;
        if (fromDate.HasValue)
        {
            // The query is built once and summed twice, which means two database round trips, one
            // per side. Like the range query below, it counts only Posted entries.
            var priorEntries = _dbContext.VoucherEntries.Where(e => e.LedgerId == ledgerId && e.FinancialYearId == financialYearId
                && e.Status == VoucherStatus.Posted && e.VoucherDate < fromDate.Value);
            openingDebit += await priorEntries.Where(e => e.EntryType == BalanceType.Debit).SumAsync(e => e.Amount, cancellationToken);
            openingCredit += await priorEntries.Where(e => e.EntryType == BalanceType.Credit).SumAsync(e => e.Amount, cancellationToken);
        }
        // Converts the opening to a signed balance where positive means the ledger's normal side.
        // Example for a credit-normal ledger with opening credit 500 and debit 200: -(200 - 500) =
        // 300, shown as 300 Cr.
        decimal runningBalance = SignedBalance(debitNormal, openingDebit, openingCredit);

        var (openingBalance, openingSide) = SideOf(runningBalance, debitNormal);

        // Entries within the requested range, ordered by the running-balance sequence.
        var entryQuery = _dbContext.VoucherEntries
            .Where(e => e.LedgerId == ledgerId
                && e.FinancialYearId == financialYearId
                && e.Status == VoucherStatus.Posted);
        if (fromDate.HasValue)
        {
            entryQuery = entryQuery.Where(e => e.VoucherDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            entryQuery = entryQuery.Where(e => e.VoucherDate <= toDate.Value);
        }

        // Ordering by date and then Id gives a stable sequence for entries that share a date, and
        // the running balance below accumulates in that order.
        entryQuery = entryQuery.OrderBy(e => e.VoucherDate).ThenBy(e => e.Id);

        // Because these are inner joins, an entry appears only if both its voucher and its voucher
        // type exist.
        var rows = await (
            from e in entryQuery
            join v in _dbContext.Vouchers on e.VoucherId equals v.Id
            join vt in _dbContext.VoucherTypes on v.VoucherTypeId equals vt.Id
            select new
            {
                e.VoucherDate,
                e.EntryType,
                e.Amount,
                e.Narration,
                v.Id,
                v.VoucherNumber,
                VoucherTypeName = vt.Name,
            }).ToListAsync(cancellationToken);

        var lines = new List<LedgerReportLineDto>(rows.Count);
        foreach (var r in rows)
        {
            // The movement is signed the same way as runningBalance. Continuing the credit-normal
            // example, a debit of 400 gives -400 and takes 300 to -100, which SideOf reports as
            // 100 Dr.
            decimal movement = debitNormal
                ? (r.EntryType == BalanceType.Debit ? r.Amount : -r.Amount)
                : (r.EntryType == BalanceType.Credit ? r.Amount : -r.Amount);
            runningBalance += movement;
            var (balance, side) = SideOf(runningBalance, debitNormal);

            // Each line fills exactly one of Debit or Credit and leaves the other null.
            lines.Add(new LedgerReportLineDto
            {
                Date = r.VoucherDate,
                VoucherId = r.Id,
                VoucherNumber = r.VoucherNumber,
                VoucherType = r.VoucherTypeName,
                Narration = r.Narration,
                Debit = r.EntryType == BalanceType.Debit ? r.Amount : null,
                Credit = r.EntryType == BalanceType.Credit ? r.Amount : null,
                Balance = balance,
                BalanceSide = side,
            });
        }

        // With no entries in range, the closing equals the opening; otherwise it is the last
        // line's running balance.
        var closing = lines.Count > 0
            ? new LedgerBalanceDto(lines[^1].Balance, lines[^1].BalanceSide)
            : new LedgerBalanceDto(openingBalance, openingSide);

        return new LedgerReportDto
        {
            LedgerId = ledger.Id,
            LedgerCode = ledger.Code,
            LedgerName = ledger.Name,
            Opening = new LedgerBalanceDto(openingBalance, openingSide),
            Lines = lines,
            Closing = closing,
        };
    }

    // ----------------------------------------------------------------- Trial balance

    public async Task<TrialBalanceDto> GetTrialBalanceAsync(
        long companyId,
        long financialYearId,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        var natureMap = await LedgerNatureMapAsync(companyId, cancellationToken);
        // Only active ledgers are listed, so entries and openings on inactive ledgers are not
        // counted in the trial balance or in any report built from it.
        var ledgers = await _dbContext.Ledgers
            .Where(l => l.CompanyId == companyId && l.IsActive)
            .OrderBy(l => l.Name)
            .Select(l => new { l.Id, l.Code, l.Name, l.AccountGroupId })
            .ToListAsync(cancellationToken);

        // Keyed by ledger id for the year, with no company filter; the loop below looks up only
        // this company's ledgers. ToDictionaryAsync throws if a ledger has two opening rows in the
        // same year.
        var openings = await _dbContext.LedgerOpeningBalances
            .Where(ob => ob.FinancialYearId == financialYearId)
            .ToDictionaryAsync(ob => ob.LedgerId, cancellationToken);

        // Per-ledger confirmed current-period sums through asOfDate.
        var entryAgg = await _dbContext.VoucherEntries
            .Where(e => e.CompanyId == companyId
                && e.FinancialYearId == financialYearId
                && e.Status == VoucherStatus.Posted
                && e.VoucherDate <= asOfDate)
            .GroupBy(e => e.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Debit = g.Where(e => e.EntryType == BalanceType.Debit).Sum(e => e.Amount),
                Credit = g.Where(e => e.EntryType == BalanceType.Credit).Sum(e => e.Amount),
            }).ToDictionaryAsync(x => x.LedgerId, cancellationToken);

        var rows = new List<TrialBalanceRowDto>();
        decimal totalOpeningDebit = 0m, totalOpeningCredit = 0m;
        decimal totalCurrentDebit = 0m, totalCurrentCredit = 0m;
        decimal totalClosingDebit = 0m, totalClosingCredit = 0m;

        foreach (var ledger in ledgers)
        {
            var nature = natureMap.GetValueOrDefault(ledger.AccountGroupId, AccountNature.Asset).GetValueOrDefault();
            bool debitNormal = DebitNormal.Contains(nature);

            var open = openings.GetValueOrDefault(ledger.Id);
            var openDebit = open?.BalanceType == BalanceType.Debit ? open.Amount : 0m;
            var openCredit = open?.BalanceType == BalanceType.Credit ? open.Amount : 0m;

            var agg = entryAgg.GetValueOrDefault(ledger.Id);
            var curDebit = agg?.Debit ?? 0m;
            var curCredit = agg?.Credit ?? 0m;

            // Opening and current-period amounts are combined before netting, and the signed
            // result is then put on a single side. Example for an asset ledger with opening debit
            // 1000 and credits of 1500: signed -500, so ClosingDebit is 0 and ClosingCredit is
            // 500.
            decimal closingSigned = SignedBalance(debitNormal, openDebit + curDebit, openCredit + curCredit);
            var closingDebit = debitNormal ? (closingSigned >= 0 ? closingSigned : 0m) : (closingSigned < 0 ? -closingSigned : 0m);
            var closingCredit = debitNormal ? (closingSigned < 0 ? -closingSigned : 0m) : (closingSigned >= 0 ? closingSigned : 0m);

            // Totals are added before the zero check, which makes no difference because a skipped
            // ledger contributes only zeros.
            totalOpeningDebit += openDebit;
            totalOpeningCredit += openCredit;
            totalCurrentDebit += curDebit;
            totalCurrentCredit += curCredit;
            totalClosingDebit += closingDebit;
            totalClosingCredit += closingCredit;

            // Ledgers with nothing in any of the six columns are left out of Rows.
            if (openDebit == 0m && openCredit == 0m && curDebit == 0m && curCredit == 0m
                && closingDebit == 0m && closingCredit == 0m)
            {
                continue;
            }

            rows.Add(new TrialBalanceRowDto
            {
                LedgerId = ledger.Id,
                Code = ledger.Code,
                Name = ledger.Name,
                OpeningDebit = openDebit,
                OpeningCredit = openCredit,
                CurrentDebit = curDebit,
                CurrentCredit = curCredit,
                ClosingDebit = closingDebit,
                ClosingCredit = closingCredit,
            });
        }

        // Balanced compares only the closing columns, not the opening or current ones.
        return new TrialBalanceDto
        {
            Rows = rows,
            Totals = new TrialBalanceTotalsDto
            {
                OpeningDebit = totalOpeningDebit,
                OpeningCredit = totalOpeningCredit,
                CurrentDebit = totalCurrentDebit,
                CurrentCredit = totalCurrentCredit,
                ClosingDebit = totalClosingDebit,
                ClosingCredit = totalClosingCredit,
            },
            Balanced = totalClosingDebit == totalClosingCredit,
        };
    }

    // --------------------------------------------------------- Profit & Loss / Balance Sheet

    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(
        long companyId,
        long financialYearId,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        // Built from the trial balance rows, so only active ledgers with some non-zero column
        // appear. The amounts are closing balances through asOfDate, opening balances included.
        var trialBalance = await GetTrialBalanceAsync(companyId, financialYearId, asOfDate, cancellationToken);
        var ledgers = await LedgersWithGroupAsync(companyId, cancellationToken);
        var natureMap = await LedgerNatureMapAsync(companyId, cancellationToken);

        var income = new List<ProfitAndLossLineDto>();
        var expense = new List<ProfitAndLossLineDto>();
        decimal totalIncome = 0m, totalExpense = 0m;

        foreach (var row in trialBalance.Rows)
        {
            if (!ledgers.TryGetValue(row.LedgerId, out var meta))
            {
                continue;
            }

            // Here a missing group yields null rather than Asset. Ledgers whose nature is neither
            // Income nor Expense are left out.
            var nature = natureMap.GetValueOrDefault(meta.GroupId);
            if (nature == AccountNature.Income)
            {
                // At most one closing column is non-zero, so this is the closing amount, negative
                // when an income ledger ends on the debit side.
                var amount = row.ClosingCredit - row.ClosingDebit; // income is credit-natured
                income.Add(new ProfitAndLossLineDto(row.Name, meta.GroupName, amount));
                totalIncome += amount;
            }
            else if (nature == AccountNature.Expense)
            {
                var amount = row.ClosingDebit - row.ClosingCredit; // expense is debit-natured
                expense.Add(new ProfitAndLossLineDto(row.Name, meta.GroupName, amount));
                totalExpense += amount;
            }
        }

        // Net profit is negative when total expense exceeds total income.
        return new ProfitAndLossDto
        {
            Income = income,
            Expense = expense,
            TotalIncome = totalIncome,
            TotalExpense = totalExpense,
            NetProfit = totalIncome - totalExpense,
        };
    }

    public async Task<BalanceSheetDto> GetBalanceSheetAsync(
        long companyId,
        long financialYearId,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        // The trial balance is computed here and again inside GetProfitAndLossAsync, so the same
        // ledger and entry queries run twice per call.
        var trialBalance = await GetTrialBalanceAsync(companyId, financialYearId, asOfDate, cancellationToken);
        var profitAndLoss = await GetProfitAndLossAsync(companyId, financialYearId, asOfDate, cancellationToken);
        var ledgers = await LedgersWithGroupAsync(companyId, cancellationToken);
        var natureMap = await LedgerNatureMapAsync(companyId, cancellationToken);

        var assets = new List<BalanceSheetLineDto>();
        var liabilities = new List<BalanceSheetLineDto>();
        var capital = new List<BalanceSheetLineDto>();
        decimal totalAssets = 0m, totalLiabilities = 0m, totalCapital = 0m;

        foreach (var row in trialBalance.Rows)
        {
            if (!ledgers.TryGetValue(row.LedgerId, out var meta))
            {
                continue;
            }

            var nature = natureMap.GetValueOrDefault(meta.GroupId);
            // Only Asset, Liability and Equity natures are placed here. Income, Expense and
            // unresolved groups are skipped because they reach this report only through net
            // profit.
            switch (nature)
            {
                case AccountNature.Asset:
                    // Assets show debit minus credit, so an asset that ends on the credit side
                    // appears as a negative amount. Liabilities and capital use the reverse.
                    var assetAmount = row.ClosingDebit - row.ClosingCredit;
                    assets.Add(new BalanceSheetLineDto(row.Name, meta.GroupName, assetAmount));
                    totalAssets += assetAmount;
                    break;
                case AccountNature.Liability:
                    var liabilityAmount = row.ClosingCredit - row.ClosingDebit;
                    liabilities.Add(new BalanceSheetLineDto(row.Name, meta.GroupName, liabilityAmount));
                    totalLiabilities += liabilityAmount;
                    break;
                case AccountNature.Equity:
                    var capitalAmount = row.ClosingCredit - row.ClosingDebit;
                    capital.Add(new BalanceSheetLineDto(row.Name, meta.GroupName, capitalAmount));
                    totalCapital += capitalAmount;
                    break;
            }
        }

        // Fold the current-period net profit into the capital/equity side so the equation
        // holds before year-end closing actually posts.
        var netProfit = profitAndLoss.NetProfit;
        totalCapital += netProfit;

        // Example: assets 1000, liabilities 300, capital 500 and net profit 200 give 300 + 700 =
        // 1000 on this side, so Balanced is true.
        var totalLiabilitiesSide = totalLiabilities + totalCapital;

        return new BalanceSheetDto
        {
            Assets = assets,
            Liabilities = liabilities,
            Capital = capital,
            NetProfit = netProfit,
            TotalAssets = totalAssets,
            TotalLiabilities = totalLiabilities,
            TotalCapital = totalCapital,
            TotalLiabilitiesSide = totalLiabilitiesSide,
            Balanced = totalAssets == totalLiabilitiesSide,
        };
    }

    // ------------------------------------------------------------ Party outstanding

    public async Task<IReadOnlyList<PartyOutstandingDto>> GetPartyOutstandingAsync(
        long companyId,
        long financialYearId,
        LedgerType ledgerType,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        // Filtered by party ledger type and active state, and ordered by name so the result list
        // follows the same order.
        var ledgers = await _dbContext.Ledgers
            .Where(l => l.CompanyId == companyId && l.LedgerType == ledgerType && l.IsActive)
            .OrderBy(l => l.Name)
            .ToListAsync(cancellationToken);

        var results = new List<PartyOutstandingDto>();
        foreach (var ledger in ledgers)
        {
            // One full ledger report per party, each awaited in turn. With no fromDate, the
            // opening is the year's seeded balance and every posted entry through asOfDate is
            // applied, so the closing is the outstanding amount and its side.
            var report = await GetLedgerReportAsync(companyId, financialYearId, ledger.Id, toDate: asOfDate, cancellationToken: cancellationToken);
            // Parties whose closing is exactly zero are omitted.
            if (report.Closing.Amount == 0m)
            {
                continue;
            }

            results.Add(new PartyOutstandingDto(ledger.Id, ledger.Code, ledger.Name, report.Closing.Amount, report.Closing.Side));
        }

        return results;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Account-group id → resolved root nature for one company, memoised per group.</summary>
    private async Task<Dictionary<long, AccountNature?>> LedgerNatureMapAsync(long companyId, CancellationToken cancellationToken)
    {
        // Loads every group of the company once, so the parent walk below runs in memory.
        var groups = await _dbContext.AccountGroups
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.ParentGroupId, g.Nature })
            .ToListAsync(cancellationToken);

        var byId = groups.ToDictionary(g => g.Id);
        var cache = new Dictionary<long, AccountNature?>();

        // A group's own Nature wins; otherwise the group inherits its parent's resolved nature. A
        // group id that is not loaded, or a root with no Nature, resolves to null.
        AccountNature? Resolve(long id)
        {
            if (cache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            if (!byId.TryGetValue(id, out var group))
            {
                return null;
            }

            AccountNature? resolved = group.Nature
                ?? (group.ParentGroupId.HasValue ? Resolve(group.ParentGroupId.Value) : null);
            // Stored after the recursion returns, so each ancestor is resolved once and then
            // reused by its other descendants.
            cache[id] = resolved;
            return resolved;
        }

        // Resolving every group fills the cache with all of them, and the cache itself is returned
        // as the map.
        foreach (var g in groups)
        {
            Resolve(g.Id);
        }

        return cache;
    }

    /// <summary>Ledger id → (account-group name, account-group id) for grouping P&L / balance-sheet lines.</summary>
    private async Task<Dictionary<long, (string GroupName, long GroupId)>> LedgersWithGroupAsync(long companyId, CancellationToken cancellationToken)
    {
        // Inner join on the account group, so a ledger whose group is missing is absent from the
        // result, and callers skip its trial balance row. Inactive ledgers are included.
        var ledgers = await _dbContext.Ledgers
            .Where(l => l.CompanyId == companyId)
            .Join(_dbContext.AccountGroups, l => l.AccountGroupId, g => g.Id, (l, g) => new { l.Id, g.Name, GroupId = g.Id })
            .ToListAsync(cancellationToken);

        return ledgers.ToDictionary(x => x.Id, x => (x.Name, x.GroupId));
    }

    /// <summary>
    /// A positive result means the balance sits on the ledger's normal side. Debit 300 and credit
    /// 100 give 200 for a debit-normal ledger and -200 for a credit-normal one.
    /// </summary>
    private static decimal SignedBalance(bool debitNormal, decimal debit, decimal credit)
    {
        var raw = debit - credit;
        return debitNormal ? raw : -raw;
    }

    private static (decimal Amount, string Side) SideOf(decimal signedRunningBalance, bool debitNormal)
    {
        string side;
        // Zero counts as the normal side, so an empty debit-normal ledger reports 0 Dr.
        if (signedRunningBalance >= 0)
        {
            side = debitNormal ? "Dr" : "Cr";
        }
        else
        {
            side = debitNormal ? "Cr" : "Dr";
        }

        // The amount is never negative; the direction is carried only by the side label.
        return (Math.Abs(signedRunningBalance), side);
    }
}
