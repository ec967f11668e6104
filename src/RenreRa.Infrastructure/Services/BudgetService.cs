/*
 * Stores budgets with their monthly lines and reports them against posted voucher entries, all
 * through one FinanceDbContext. Creating a budget saves its header first so the database-generated
 * Id can key the lines. Listing and the budget-vs-actual report both load a company's budgets for
 * one financial year, ordered by name, then fetch ledger, account group, cost centre and branch
 * names with one query per dimension. The report sums each budget's lines inside the date range
 * and calls GetActualAsync once per budget. GetActualAsync first turns an account group into the
 * ledgers of its whole subtree, then nets posted entries.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Budgets;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class BudgetService : IBudgetService
{
    /// <summary>
    /// The one context that every method reads from and writes to.
    /// </summary>
    private readonly FinanceDbContext _dbContext;

    public BudgetService(FinanceDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The generated Id is read back after SaveChangesAsync and given to each monthly line.
    /// </summary>
    public async Task<long> CreateBudgetAsync(CreateBudgetRequest request, long? userId, CancellationToken cancellationToken = default)
    {
        // The request is copied field by field with no checks here. Whether a ledger or an account
        // group is present is left to the database, through the first save below.
        var budget = new Budget
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            BranchId = request.BranchId,
            LedgerId = request.LedgerId,
            AccountGroupId = request.AccountGroupId,
            CostCentreId = request.CostCentreId,
            Name = request.Name,
            Description = request.Description,
            AlertThresholdPct = request.AlertThresholdPct,
            BlockOverBudget = request.BlockOverBudget,
            CreatedBy = userId
        };
        _dbContext.Budgets.Add(budget);
        // Any DbUpdateException from this save is reported as INVALID_BUDGET with the
        // ledger-or-group message, whatever constraint actually failed.
        try { await _dbContext.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException) { throw new AccountingException("INVALID_BUDGET", "Choose a ledger or an account group for the budget."); }
        // Each monthly amount becomes one BudgetLine, with its Label stored as PeriodMonth.
        // Duplicate labels are not checked. An empty list leaves a budget with no lines, and the
        // second save has nothing to write.
        foreach (var line in request.MonthlyAmounts)
            _dbContext.BudgetLines.Add(new BudgetLine { BudgetId = budget.Id, PeriodMonth = line.Label, Amount = line.Amount });
        await _dbContext.SaveChangesAsync(cancellationToken);
        return budget.Id;
    }

    public async Task<IReadOnlyList<BudgetDto>> ListBudgetsAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        var budgets = await _dbContext.Budgets
            .Where(b => b.CompanyId == companyId && b.FinancialYearId == financialYearId)
            .OrderBy(b => b.Name)
            .ToListAsync(cancellationToken);

        // Returning early skips the four name lookups when there are no budgets.
        if (budgets.Count == 0)
        {
            return [];
        }

        // Only distinct, non-null ids are gathered, so each Contains filter below stays small and
        // null dimensions cost nothing.
        var ledgerIds = budgets.Select(b => b.LedgerId).Where(v => v.HasValue).Select(v => v.Value).Distinct().ToList();
        var groupIds = budgets.Select(b => b.AccountGroupId).Where(v => v.HasValue).Select(v => v.Value).Distinct().ToList();
        var ccIds = budgets.Select(b => b.CostCentreId).Where(v => v.HasValue).Select(v => v.Value).Distinct().ToList();
        var branchIds = budgets.Select(b => b.BranchId).Where(v => v.HasValue).Select(v => v.Value).Distinct().ToList();

        // Each dictionary maps Id to Name. An id with no matching row is absent, so
        // GetValueOrDefault below yields a null name instead of throwing.
        var ledgerNames = await _dbContext.Ledgers.Where(l => ledgerIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);
        var groupNames = await _dbContext.AccountGroups.Where(g => groupIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
        var ccNames = await _dbContext.CostCentres.Where(c => ccIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        var branchNames = await _dbContext.Branches.Where(b => branchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, cancellationToken);

        return budgets.Select(b => new BudgetDto(
            b.Id,
            b.Name,
            b.LedgerId,
            b.LedgerId.HasValue ? ledgerNames.GetValueOrDefault(b.LedgerId.Value) : null,
            b.AccountGroupId,
            b.AccountGroupId.HasValue ? groupNames.GetValueOrDefault(b.AccountGroupId.Value) : null,
            b.CostCentreId,
            b.CostCentreId.HasValue ? ccNames.GetValueOrDefault(b.CostCentreId.Value) : null,
            b.BranchId,
            b.BranchId.HasValue ? branchNames.GetValueOrDefault(b.BranchId.Value) : null,
            b.AlertThresholdPct,
            b.BlockOverBudget
        )).ToList();
    }

    /// <summary>
    /// Returns the ids of ledgers in the given group or any group beneath it, within the company,
    /// found by a breadth-first walk. For example, if group 1 has children 2 and 3, and 3 has child
    /// 4, the set becomes {1, 2, 3, 4}. The result is empty if none of them hold ledgers.
    /// </summary>
    private async Task<List<long>> ResolveGroupLedgerIdsAsync(long companyId, long accountGroupId, CancellationToken cancellationToken)
    {
        // Load all account groups for the company and walk the hierarchy in memory.
        var allGroups = await _dbContext.AccountGroups
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.ParentGroupId })
            .ToListAsync(cancellationToken);

        // Root groups have no parent, so they are left out of the map. They can only appear as the
        // starting group.
        var childrenByParent = allGroups
            .Where(g => g.ParentGroupId.HasValue)
            .GroupBy(g => g.ParentGroupId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList());

        var subGroupIds = new HashSet<long> { accountGroupId };
        var queue = new Queue<long>();
        queue.Enqueue(accountGroupId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (childrenByParent.TryGetValue(current, out var children))
            {
                foreach (var child in children)
                {
                    // HashSet.Add returns false for an id already seen, so a repeated or cyclic
                    // parent link cannot requeue a group and loop forever.
                    if (subGroupIds.Add(child))
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }

        return await _dbContext.Ledgers
            .Where(l => l.CompanyId == companyId && subGroupIds.Contains(l.AccountGroupId))
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<decimal> GetActualAsync(
        long companyId,
        long financialYearId,
        long? ledgerId,
        long? accountGroupId,
        long? costCentreId,
        long? branchId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        // A ledger id takes precedence over the group. When ledgerId is null, accountGroupId must
        // have a value, or .Value throws InvalidOperationException before any query runs.
        var spec = new
        {
            companyId,
            financialYearId,
            fromDate,
            toDate,
            costCentreId,
            branchId,
            ledgerIds = ledgerId.HasValue ? new List<long> { ledgerId.Value } : await ResolveGroupLedgerIdsAsync(companyId, accountGroupId!.Value, cancellationToken)
        };

        // A group whose subtree holds no ledgers has an actual of zero, and the entry query is
        // skipped.
        if (spec.ledgerIds.Count == 0)
        {
            return 0m;
        }

        // Posted status, company, year and ledger are filtered on the entry itself. The join to
        // Vouchers is needed only for the branch filter.
        var query = _dbContext.VoucherEntries
            .Where(ve => ve.CompanyId == spec.companyId
                && ve.FinancialYearId == spec.financialYearId
                && ve.Status == VoucherStatus.Posted
                && spec.ledgerIds.Contains(ve.LedgerId))
            .Join(_dbContext.Vouchers, ve => ve.VoucherId, v => v.Id, (ve, v) => new { ve, v });

        // Both date bounds are inclusive and compare the entry's VoucherDate. A null bound leaves
        // that side open.
        if (spec.fromDate.HasValue)
        {
            query = query.Where(x => x.ve.VoucherDate >= spec.fromDate.Value);
        }
        if (spec.toDate.HasValue)
        {
            query = query.Where(x => x.ve.VoucherDate <= spec.toDate.Value);
        }
        if (spec.costCentreId.HasValue)
        {
            query = query.Where(x => x.ve.CostCentreId == spec.costCentreId.Value);
        }
        if (spec.branchId.HasValue)
        {
            query = query.Where(x => x.v.BranchId == spec.branchId.Value);
        }

        // Debits add and other entries subtract, so credits net off against debits.
        // The absolute value makes actual spend non-negative whichever side the ledger normally
        // sits on; a net of -500 and a net of 500 both report 500.
        var raw = await query.SumAsync(x => x.ve.EntryType == BalanceType.Debit ? x.ve.Amount : -x.ve.Amount, cancellationToken);
        return Math.Abs(raw);
    }

    /// <summary>
    /// Builds one row per budget, in name order, comparing its budget total for the range with its
    /// actual spend.
    /// </summary>
    public async Task<IReadOnlyList<BudgetVsActualRowDto>> GetBudgetVsActualAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        var budgets = await _dbContext.Budgets
            .Where(b => b.CompanyId == companyId && b.FinancialYearId == financialYearId)
            .OrderBy(b => b.Name)
            .ToListAsync(cancellationToken);

        if (budgets.Count == 0)
        {
            return [];
        }

        // Every line for these budgets is loaded in a single query and then filtered per budget in
        // memory.
        var budgetIds = budgets.Select(b => b.Id).ToList();
        var lines = await _dbContext.BudgetLines
            .Where(l => budgetIds.Contains(l.BudgetId))
            .ToListAsync(cancellationToken);

        // Prefetch dimension names in bulk.
        var ledgerIds = budgets.Where(b => b.LedgerId.HasValue).Select(b => b.LedgerId!.Value).Distinct().ToList();
        var groupIds = budgets.Where(b => b.AccountGroupId.HasValue).Select(b => b.AccountGroupId!.Value).Distinct().ToList();
        var ccIds = budgets.Where(b => b.CostCentreId.HasValue).Select(b => b.CostCentreId!.Value).Distinct().ToList();
        var branchIds = budgets.Where(b => b.BranchId.HasValue).Select(b => b.BranchId!.Value).Distinct().ToList();

        var ledgerNames = await _dbContext.Ledgers.Where(l => ledgerIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);
        var groupNames = await _dbContext.AccountGroups.Where(g => groupIds.Contains(g.Id)).ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
        var ccNames = await _dbContext.CostCentres.Where(c => ccIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);
        var branchNames = await _dbContext.Branches.Where(b => branchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, cancellationToken);

        var result = new List<BudgetVsActualRowDto>();

        foreach (var b in budgets)
        {
            // A line counts when the first day of its PeriodMonth falls within the range. A
            // fromDate in the middle of a month therefore drops that month's line, while a toDate
            // in the middle of a month keeps it. A label that does not parse once "-01" is added
            // makes DateOnly.Parse throw.
            var periodLines = lines.Where(l => l.BudgetId == b.Id &&
                (!fromDate.HasValue || DateOnly.Parse(string.Concat(l.PeriodMonth, "-01")) >= fromDate.Value) &&
                (!toDate.HasValue || DateOnly.Parse(string.Concat(l.PeriodMonth, "-01")) <= toDate.Value));
            var budgetAmount = periodLines.Sum(l => l.Amount);

            // Each budget issues its own actual query, plus the group walk when no ledger is set.
            var actualAmount = await GetActualAsync(companyId, financialYearId, b.LedgerId, b.AccountGroupId, b.CostCentreId, b.BranchId, fromDate, toDate, cancellationToken);
            // Positive means overspent. For a budget of 1000 and an actual of 1200, this is 200,
            // the variance is 20.00 and the utilization is 120.00.
            var actualSigned = actualAmount - budgetAmount;
            // A budget total of zero or less gives null percentages, which also means no alert
            // below.
            decimal? variancePct = budgetAmount > 0 ? Math.Round(actualSigned / budgetAmount * 100m, 2) : null;
            decimal? utilizationPct = budgetAmount > 0 ? Math.Round(actualAmount / budgetAmount * 100m, 2) : null;

            BudgetAlertLevel? alert = null;
            // An alert needs a threshold set. At 100 or above, the result is Exceeded whatever the
            // threshold. With a threshold of 80, a utilization of 85 gives Warning and 79.99 gives
            // none. A threshold above 100 can never yield Warning.
            if (b.AlertThresholdPct is not null && utilizationPct is not null)
            {
                if (utilizationPct >= 100m)
                {
                    alert = BudgetAlertLevel.Exceeded;
                }
                else if (utilizationPct >= b.AlertThresholdPct.Value)
                {
                    alert = BudgetAlertLevel.Warning;
                }
            }

            // The CHECK constraint on the budget table keeps a ledger or a group set. A missing
            // name becomes an empty string.
            var dimension = b.LedgerId.HasValue ? ledgerNames.GetValueOrDefault(b.LedgerId.Value) : groupNames.GetValueOrDefault(b.AccountGroupId!.Value);

            // BlockOverBudget is passed through unchanged. Nothing here blocks spending.
            result.Add(new BudgetVsActualRowDto(
                b.Id,
                b.Name,
                dimension ?? string.Empty,
                b.CostCentreId.HasValue ? ccNames.GetValueOrDefault(b.CostCentreId.Value) : null,
                b.BranchId.HasValue ? branchNames.GetValueOrDefault(b.BranchId.Value) : null,
                budgetAmount,
                actualAmount,
                actualSigned,
                variancePct,
                utilizationPct,
                alert,
                b.BlockOverBudget
            ));
        }

        // The rows keep the name order of the budget query.
        return result;
    }
}
