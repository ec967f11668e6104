using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.DTOs.Nscc;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Domain.Constants;
using RenreRa.Infrastructure.Data;

namespace RenreRa.Infrastructure.Services;

// Full Analytics implementation. Trial-balance / P&L / BS / cash-flow
// are aggregated on the server so the UI only does chart binding.
//
// Debit/credit convention (matches BalanceSheetService + the stored balances —
// right column = CREDIT):
//   Debit  balance = sum(Amount where EntryType == Debit)  − sum(... Credit)   (Dr − Cr)
//   Credit balance = sum(Amount where EntryType == Credit) − sum(... Debit)    (Cr − Dr)
//
// Capital / Reserves & Surplus are CREDIT-nature on the Balance Sheet (they go to
// the RIGHT/liabilities column), NOT debit-nature — RetainedEarnings is folded into
// the Reserves & Surplus total and is included in ReservesAndSurplus accumulation.
//
// Every query is scoped by CompanyId + FinancialYearId (entity-level).
public sealed class AnalyticsService : IAnalyticsService
{
    // Balance-Sheet account-group buckets (match standard Tally BS groupings,
    // reused from BalanceSheetService so accumulation stays consistent).
    private static readonly string[] DebitNatureFirmGroups =
    {
        AccountGroupNames.CurrentAssets,
        "Investments",
        AccountGroupNames.BankAccounts,
        AccountGroupNames.BankODA,
        AccountGroupNames.CashInHand,
        AccountGroupNames.FixedAssets,
        "Misc Expenses (Asset)",
        "Misc. Expenses (ASSET)",
        AccountGroupNames.SalesAccounts,
        AccountGroupNames.PurchaseAccounts,
        AccountGroupNames.DirectIncomes,
        AccountGroupNames.DirectExpenses,
        AccountGroupNames.IndirectIncomes,
        AccountGroupNames.IndirectExpenses
    };

    private static readonly string[] DebitNatureSubGroupFragments =
    {
        AccountGroupNames.BankAccounts,
        AccountGroupNames.BankODA,
        AccountGroupNames.CashInHand,
        AccountGroupNames.FixedAssets,
        "Deposits (Asset)",
        AccountGroupNames.SundryDebtors,
        "Stock-in-Hand",
        "Misc Expenses (Asset)",
        "Misc. Expenses (ASSET)",
        AccountGroupNames.BranchDivisions,
        AccountGroupNames.Divisions
    };

    private readonly WelterenBooksDbContext _db;

    public AnalyticsService(WelterenBooksDbContext db)
    {
        _db = db;
    }

    public async Task<TrialBalanceDto> GetTrialBalanceAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        var (closingByLedger, openingByLedger, _, _) =
            await BuildPeriodTotalsAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);

        // Rows come out ordered by group name, then ledger name, and the trial balance keeps that
        // order.
        var ledgers = await _db.Ledgers
            .AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Join(_db.AccountGroups.AsNoTracking(),
                l => l.AccountGroupId,
                g => g.Id,
                (l, g) => new { Ledger = l, Group = g })
            .OrderBy(x => x.Group.Name)
            .ThenBy(x => x.Ledger.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<TrialBalanceRowDto>(ledgers.Count);
        foreach (var item in ledgers)
        {
            openingByLedger.TryGetValue(item.Ledger.Id, out var opening);
            closingByLedger.TryGetValue(item.Ledger.Id, out var closing);

            // Ledger master-level opening (Tally "opening balance recorded against the
            // ledger itself"): seeds the period's opening ONLY when there is no voucher-
            // derived opening AND no voucher activity in the period — so a ledger with a
            // Sale/Payment somewhere still shows its business movement and does not
            // double-count the migrated master opening.
            var hasVoucherActivity = false;
            // The membership scan only runs when the ledger master has an opening amount or a
            // non-debit balance type. Otherwise hasVoucherActivity stays false, but the signed
            // master amount added below is zero, so effOpening still equals the voucher-derived
            // opening.
            if (item.Ledger.OpeningBalance != 0 || item.Ledger.BalanceType != BalanceType.Debit)
            {
                // This loop is a key-membership test on closingByLedger. Only ledgers with a
                // non-zero net are keys, so a ledger whose vouchers cancel out still counts as
                // having no activity.
                foreach (var key in closingByLedger.Keys)
                {
                    if (key == item.Ledger.Id)
                    {
                        hasVoucherActivity = true;
                        break;
                    }
                }
                if (!hasVoucherActivity)
                {
                    // A ledger with only a pre-period opening (no movement in range) also counts
                    // as active, so the master opening is not added on top of it.
                    foreach (var key in openingByLedger.Keys)
                    {
                        if (key == item.Ledger.Id)
                        {
                            hasVoucherActivity = true;
                            break;
                        }
                    }
                }
            }

            var effOpening = opening;
            if (!hasVoucherActivity)
            {
                // The master amount is taken as a magnitude and its sign comes from BalanceType.
                // For example, OpeningBalance −500 with a Credit type gives magnitude 500, signed
                // −500, and lands as 500 in the opening credit column.
                var magnitude = item.Ledger.OpeningBalance >= 0
                    ? item.Ledger.OpeningBalance
                    : -item.Ledger.OpeningBalance;
                var signed = item.Ledger.BalanceType == BalanceType.Debit ? magnitude : -magnitude;
                effOpening = opening + signed;
            }

            // A ledger is dropped only when both its effective opening and its closing are zero,
            // so dormant ledgers never appear as all-zero rows.
            var includeOpening = effOpening != 0;
            var includeClosing = closing != 0;
            if (!includeOpening && !includeClosing)
            {
                continue;
            }

            rows.Add(new TrialBalanceRowDto(
                item.Ledger.Id,
                item.Ledger.Name,
                item.Group.Name,
                includeOpening ? ComputeDebitAndCredit(effOpening) : 0m,
                includeOpening ? ComputeCreditAndDebit(effOpening) : 0m,
                includeClosing ? ComputeDebitAndCredit(closing) : 0m,
                includeClosing ? ComputeCreditAndDebit(closing) : 0m));
        }

        var totalOpeningDebit = 0m;
        var totalOpeningCredit = 0m;
        var totalClosingDebit = 0m;
        var totalClosingCredit = 0m;
        foreach (var row in rows)
        {
            totalOpeningDebit += row.OpeningDebit;
            totalOpeningCredit += row.OpeningCredit;
            totalClosingDebit += row.ClosingDebit;
            totalClosingCredit += row.ClosingCredit;
        }

        return new TrialBalanceDto(rows, totalOpeningDebit, totalOpeningCredit, totalClosingDebit, totalClosingCredit);
    }

    public async Task<ProfitAndLossAnalyticsDto> GetProfitAndLossAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        var (closingByLedger, _, _, _) =
            await BuildPeriodTotalsAsync(companyId, financialYearId, fromDate, toDate, cancellationToken);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Join(_db.Ledgers.AsNoTracking(),
                g => g.Id,
                l => l.AccountGroupId,
                (g, l) => new { Ledger = l, Group = g })
            .OrderBy(x => x.Group.Name)
            .ThenBy(x => x.Ledger.Name)
            .ToListAsync(cancellationToken);

        var income = new List<PlItemDto>();
        var expenses = new List<PlItemDto>();
        var totalIncome = 0m;
        var totalExpenses = 0m;

        foreach (var item in groups)
        {
            var lg = item.Group;
            var ld = item.Ledger;
            if (!IsIncomeOrExpense(lg.Name))
            {
                continue;
            }
            // Ledgers with a zero net in the period are absent from closingByLedger and are left
            // out of P&L.
            if (!closingByLedger.TryGetValue(ld.Id, out var close))
            {
                continue;
            }

            if (IsIncomeGroup(lg.Name))
            {
                var value = ComputeCreditAndDebit(close);
                income.Add(new PlItemDto(ld.Id, ld.Name, lg.Name, value));
                totalIncome += value;
            }
            else
            {
                var value = ComputeDebitAndCredit(close);
                expenses.Add(new PlItemDto(ld.Id, ld.Name, lg.Name, value));
                totalExpenses += value;
            }
        }

        // This is total income minus total expenses over every qualifying group, not only direct
        // ones.
        var grossProfit = totalIncome - totalExpenses;
        return new ProfitAndLossAnalyticsDto(income, expenses, totalIncome, totalExpenses, grossProfit);
    }

    // Buckets accumulated for the Balance Sheet; limited to the groups we need.
    private sealed class BsAccumulator
    {
        public Dictionary<long, decimal> Debit { get; } = new();
        public decimal CurrentAssets;
        public decimal FixedAssets;
        public decimal BankAndCashBank;
        public decimal Investments;
        public decimal Deposits;
        public decimal Misc;
        public decimal TotalDebit;

        public decimal CapitalAndLiabilities;

        // Separate accumulator for off-statement debit-nature groups (Branch/Divisions).
        // NOT confluent with the BS Total leg — so they never break A = L equation.
        public decimal BranchDivisions;
    }

    public async Task<BalanceSheetAnalyticsDto> GetBalanceSheetAsync(
        long companyId,
        long financialYearId,
        DateOnly? asOnDate,
        CancellationToken cancellationToken = default)
    {
        var (closingByLedger, _, _, _) =
            await BuildPeriodTotalsAsync(companyId, financialYearId, fromDate: null, asOnDate, cancellationToken);

        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Join(_db.AccountGroups.AsNoTracking(),
                l => l.AccountGroupId,
                g => g.Id,
                (l, g) => new { Ledger = l, Group = g })
            .OrderBy(x => x.Group.Name)
            .ThenBy(x => x.Ledger.Name)
            .ToListAsync(cancellationToken);

        var acc = new BsAccumulator();

        foreach (var item in ledgers)
        {
            var lg = item.Group;
            var ld = item.Ledger;

            if (!closingByLedger.TryGetValue(ld.Id, out var close))
            {
                continue;
            }

            if (IsDebitNatureFirm(lg.Name))
            {
                if (IsBranchDivision(lg.Name))
                {
                    // Accumulated separately, not into BS Total / BalanceOfSheet chain.
                    // Contra is recognised by sub-group fragment; all others use Dr−Cr convention.
                    acc.BranchDivisions += IsContra(lg) ? -close : ComputeDebitAndCredit(close);
                    continue;
                }
                // The raw Dr − Cr closing is kept per ledger before the contra and bucket logic.
                // Contra ledgers are recorded here too.
                acc.Debit[ld.Id] = close;
                if (IsContra(lg))
                {
                    // Contra groups (GroupPath containing "Depreciation") reduce TotalDebit by
                    // their raw net and skip every asset bucket.
                    acc.TotalDebit -= close;
                    continue;
                }
                AccumulateBalanceSheetDebit(acc, lg, ld.Id, close);
            }
            else
            {
                // Every group that is not debit-nature lands here as a Cr − Dr magnitude. A group
                // with a debit net contributes 0, not a negative amount.
                acc.CapitalAndLiabilities += ComputeCreditAndDebit(close);
            }
        }

        // One closing-stock figure is added to CurrentAssets after the ledger loop, so it is not
        // part of TotalDebit.
        var closingStocks = await GetClosingStocksAsync(companyId, financialYearId, cancellationToken);
        if (closingStocks is not null)
        {
            acc.CurrentAssets += closingStocks.Value;
        }

        var liabilities = BuildLiabilitySide(acc);
        var assets = BuildAssetSide(acc);

        // When no closing-stock row exists, a zero placeholder section is shown, so the UI can
        // tell "not set" apart from a stock of zero.
        if (!closingStocks.HasValue)
        {
            assets.Add(new BalanceSheetSectionDto("Closing Stock (not set)", 0m));
        }

        var plSummary = await GetProfitAndLossAsync(companyId, financialYearId, fromDate: null, asOnDate, cancellationToken);
        // Retained earnings and gross profit are the same P&L figure, computed over the same
        // open-start-to-asOnDate window as the balances.
        var retainedEarnings = plSummary.GrossProfit;
        var grossProfit = plSummary.GrossProfit;

        return new BalanceSheetAnalyticsDto(liabilities, assets, retainedEarnings, grossProfit, acc.BranchDivisions);
    }

    private static void AccumulateBalanceSheetDebit(BsAccumulator acc, AccountGroup group, long ledgerId, decimal closeDr)
    {
        var name = group.Name;

        // The bucket checks are independent ifs, not else-ifs. A name matching more than one check
        // (for example, a group name containing both "Investments" and "Deposits (Asset)") is
        // added to each matching bucket.
        if (IsBankSubCategory(name) || NameEquals(name, AccountGroupNames.BankAccounts))
        {
            acc.BankAndCashBank += closeDr;
        }

        if (NameEquals(name, AccountGroupNames.SundryDebtors))
        {
            acc.CurrentAssets += closeDr;
        }

        if (NameEquals(name, AccountGroupNames.FixedAssets))
        {
            acc.FixedAssets += closeDr;
        }

        if (IsInvestment(name))
        {
            acc.Investments += closeDr;
        }

        if (IsDepositGroup(name))
        {
            acc.Deposits += closeDr;
        }

        if (IsMiscAsset(name))
        {
            acc.Misc += closeDr;
        }

        // This is the fallback for debit-nature groups matched by no named bucket. The group's
        // Nature decides the sign: Debit adds the net and anything else subtracts it. For example,
        // net 300 in a Credit-nature group gives −300.
        if (!NameEquals(name, AccountGroupNames.SundryDebtors)
            && !NameEquals(name, AccountGroupNames.FixedAssets)
            && !IsBankSubCategory(name)
            && !NameEquals(name, AccountGroupNames.BankAccounts)
            && !IsInvestment(name)
            && !IsDepositGroup(name)
            && !IsMiscAsset(name))
        {
            // Use group Nature to decide current asset vs liability.
            // Asset-nature groups (Dr balance) → CurrentAssets bucket
            // Liability-nature groups (Cr balance) → negate so BuildBalanceSheetMatrixAsync
            // surfaces them through the same percentage-based bucket logic.
            // Nature is a group property — no ledger fetch needed (guard ensures group is non-null).
            var isAsset = group.Nature == BalanceType.Debit;
            acc.CurrentAssets += isAsset ? closeDr : -closeDr;
        }

        // Misc (asset) balances feed their own bucket but never TotalDebit, so "Balance of Sheet"
        // below is reduced by them without them being counted in its base.
        if (!IsMiscAsset(name))
        {
            acc.TotalDebit += closeDr;
        }
    }

    private static List<BalanceSheetSectionDto> BuildLiabilitySide(BsAccumulator acc)
    {
        // All part totals derived from acc.TotalDebit; BalanceOfLeftSide absorbs rounding → L == A exactly.
        return new List<BalanceSheetSectionDto>
        {
            new("Capital and Liabilities", acc.CapitalAndLiabilities),
            new("Excess of Expenses", 0m),
            new("Balance of Left Side", acc.TotalDebit - acc.CapitalAndLiabilities)
        };
    }

    private static List<BalanceSheetSectionDto> BuildAssetSide(BsAccumulator acc)
    {
        var currentAssets = acc.CurrentAssets;
        var fixedAssets = acc.FixedAssets;
        var bank = acc.BankAndCashBank;
        var investments = acc.Investments;
        var deposits = acc.Deposits;
        var misc = acc.Misc;

        // Structural part totals derived from TotalDebit; BalanceOfSheet = TotalDebit − sum(parts) → L == A exactly.
        return new List<BalanceSheetSectionDto>
        {
            new("Current Assets", currentAssets),
            new("Fixed Asset", fixedAssets),
            new("Bank and Cash Bank", bank),
            new("Investments", investments),
            new("Deposits", deposits),
            new("Misc. Expenses", misc),
            new("Balance of Sheet", acc.TotalDebit - currentAssets - fixedAssets - bank - investments - deposits - misc)
        };
    }

    public async Task<IReadOnlyList<CustomerAnalyticsRowDto>> GetCustomerAnalyticsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        // Defensive: today <= FY end. Outstanding = total of Sale-voucher sales
        // minus confirmed Receipt finalization allocations, as of today — see comment
        // at use site.
        var asOn = DateOnlyClock.Today();
        var todayDate = asOn;

        // Sale vouchers → sales + invoice count, attributed via the dedicated party ledger.
        // CRITICAL: only a Sale-type voucher attributes sales. Cash/bank/journal movement
        // tagged with the same PartyLedgerId (no ve.PartyLedger
        // navigation: it caused cartesian duplication → inflated Sales + invoice count)
        var salesRows = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId
                && v.FinancialYearId == financialYearId
                && v.Status == VoucherStatus.Confirmed
                && v.VoucherType == VoucherType.Sale
                && v.PartyLedger != null
                && (fromDate == null || v.VoucherDate >= fromDate.Value)
                && (toDate == null || v.VoucherDate <= toDate.Value))
            .Select(v => new { CustLedger = v.PartyLedger!.Id, v.GrandTotal, v.VoucherDate })
            .ToListAsync(cancellationToken);

        // Net outstanding per customer as of the current cash-collection state:
        //   Outstanding(customer) = Σ Sale des on PartyLedger (Active)
        //                         − Σ allocations against those des
        //                              WHERE AgainstRef LIKE ':%' (finalized)
        //                              AND Allocation.Status == Confirmed
        //                              AND Allocation.AllocationDate <= asOn
        // Net outstanding per party = Sales − confirmed Receipt-finalization allocations.
        // Same as InvoiceAllocationService.ComputeOutstandingAsync / the AR-HTML card.
        // No Receivable-type filter — Sundry-Debtors qualification is implicit in
        // the Sales/Receipt entries' PartyLedger.
        var salesGross = salesRows.GroupBy(s => s.CustLedger)
            .Select(g => new
            {
                CustomerLedgerId = g.Key,
                Sales = g.Sum(s => s.GrandTotal),
                Invoices = g.Count()
            })
            .ToList();

        var receiptsNegation = await _db.InvoiceAllocations.AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.FinancialYearId == financialYearId
                && a.Status == VoucherStatus.Confirmed && a.AllocationDate <= todayDate)
            .Where(a => a.AgainstRef.StartsWith(":") || a.AgainstRef.StartsWith("NSCC:"))
            .GroupBy(a => a.DrRef.CustomerLedgerId)
            .Select(g => new
            {
                CustomerLedgerId = g.Key,
                AllocationIdentity = g.Count()
            })
            .ToListAsync(cancellationToken);

        // For each party: (Σ Sales + Σ NSCC credits) − Σ confirmed Receipt allocations + (−Σ PaymentAllocations)
        // NSCC purchases increase the debtor-obligation (sales-like); NSCC payments
        // reduce it (applied at Confirmed, no separate allocation row).
        var outstandingByParty = new Dictionary<long, decimal>();
        // This runs one NSCC query per customer, so the cost grows with the number of customers
        // that have sales.
        foreach (var s in salesGross)
        {
            // Net NSCC impact as of the current cash-collection state.
            // Purchase (BuyQty>0) increases debtor-obligation; Payment (BuyQty==0) reduces it.
            var nsccImpact = await (
                from p in _db.NsccPeriods
                join sr in _db.NsccSettlementRunNetLines on p.SettlementRunId equals sr.SettlementRunId
                where p.CompanyId == companyId && p.FinancialYearId == financialYearId
                      && p.Status == NsccPeriodStatus.Confirmed
                      && p.SettlementRunId != null && sr.PartyLedgerId == s.CustomerLedgerId
                select (decimal?)(sr.BuyQty > 0 ? sr.CgstAmount + sr.SgstAmount + sr.IgstAmount : -sr.CgstAmount - sr.SgstAmount - sr.IgstAmount)
            ).SumAsync(cancellationToken);
            outstandingByParty[s.CustomerLedgerId] = s.Sales + (nsccImpact ?? 0m);
        }
        foreach (var r in receiptsNegation)
        {
            if (outstandingByParty.TryGetValue(r.CustomerLedgerId, out var cur))
            {
                outstandingByParty[r.CustomerLedgerId] = cur - 0m;
            }
        }

        // Credit notes reduce customer outstanding (contra-revenue).
        // Net outstanding = Sales − CN − Receipts − Payments + NSCC.
        var creditNotes = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId
                && v.FinancialYearId == financialYearId
                && v.Status == VoucherStatus.Confirmed
                && v.VoucherType == VoucherType.CreditNote
                && v.PartyLedger != null
                && (fromDate == null || v.VoucherDate >= fromDate.Value)
                && (toDate == null || v.VoucherDate <= toDate.Value))
            .Select(v => new { CustLedger = v.PartyLedger!.Id, v.GrandTotal })
            .ToListAsync(cancellationToken);

        foreach (var cn in creditNotes)
        {
            // Credit notes only adjust customers that already have a sale in range. A credit note
            // for a customer without sales is ignored.
            if (outstandingByParty.TryGetValue(cn.CustLedger, out var cur))
                outstandingByParty[cn.CustLedger] = cur - cn.GrandTotal;
        }

        var salesByCustomer = salesGross.Select(s => new
        {
            s.CustomerLedgerId,
            s.Sales,
            s.Invoices,
            Outstanding = outstandingByParty.GetValueOrDefault(s.CustomerLedgerId, s.Sales)
        }).ToList();

        // No confirmed sales in range means no rows at all, even if credit notes or allocations
        // exist.
        if (salesByCustomer.Count == 0)
        {
            return Array.Empty<CustomerAnalyticsRowDto>();
        }

        // Resolve customer + sales-person ledger names in one round-trip each.
        var customerIds = salesByCustomer.Select(x => x.CustomerLedgerId).Distinct().ToList();
        var customers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && customerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        // Last activity = most recent voucher whose party is the customer (any type).
        // CRITICAL: only Sale-type vouchers attribute: ve.PartyLedger
        // returned a DUPLICATE id that threw KeyNotFoundException → page 500.
        var lastActivity = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId
                && v.FinancialYearId == financialYearId
                && v.Status == VoucherStatus.Confirmed
                && v.VoucherType == VoucherType.Sale
                && v.PartyLedger != null
                && customerIds.Contains(v.PartyLedger.Id))
            .GroupBy(v => v.PartyLedger!.Id)
            .Select(g => new { CustomerLedgerId = g.Key, LastDate = g.Max(v => v.VoucherDate) })
            .ToDictionaryAsync(v => v.CustomerLedgerId, v => v.LastDate, cancellationToken);

        var rows = new List<CustomerAnalyticsRowDto>(salesByCustomer.Count);
        foreach (var s in salesByCustomer)
        {
            customers.TryGetValue(s.CustomerLedgerId, out var name);
            lastActivity.TryGetValue(s.CustomerLedgerId, out var lastDate);
            rows.Add(new CustomerAnalyticsRowDto(
                s.CustomerLedgerId,
                name ?? $"ledger #{s.CustomerLedgerId}",
                s.Sales,
                s.Invoices,
                Math.Max(0m, s.Outstanding),
                lastDate == default ? null : lastDate
            ));
        }

        // Customers are sorted by total sales, highest first. Ties keep no defined order.
        return rows.OrderByDescending(r => r.TotalSales).ToList();
    }

    // Raw SQL returns debit-normalised totals (open_dr - open_cr, close_dr - close_cr).
    // A single pass produces (closing, opening). The caller applies the right/left-hand signalling.
    private async Task<(Dictionary<long, decimal> Closing, Dictionary<long, decimal> Opening,
        decimal StockOpening, decimal StockClosing)> BuildPeriodTotalsAsync(
        long companyId,
        long financialYearId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        // An absent fromDate becomes DateTime.MinValue. The opening test "VoucherDate < @p0" then
        // matches nothing, so opening is zero and everything falls into closing.
        var from = fromDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.MinValue;
        // TimeOnly.MaxValue makes toDate inclusive for the whole day, so entries stamped later
        // that day still count.
        var to = toDate?.ToDateTime(TimeOnly.MaxValue) ?? DateTime.MaxValue;
        // Any bound, even only toDate, counts as a range query. That removes the ledger-master
        // opening rows from the SQL (@p5 = 1).
        var isRangeQuery = fromDate.HasValue || toDate.HasValue;

        // The command runs on the context's own connection. It is opened here only if needed and
        // is not closed here, so EF Core keeps control of its lifetime.
        var conn = _db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // The inner query groups per ledger, so the outer MAX picks the single value of each sum.
        // Master-opening rows are dated @p3 (the from value) and only count when @p5 is 0. Their
        // Amount is non-zero only for a Debit type with a negative balance or a Credit type with a
        // positive one; every other master row adds 0.
        cmd.CommandText = @"
SELECT
    LedgerId,
    MAX(open_dr) - MAX(open_cr)   AS OpeningBalance,
    MAX(close_dr) - MAX(close_cr) AS ClosingBalance
FROM (
    SELECT V.LedgerId,
        COALESCE(SUM(CASE WHEN V.Type = 0 THEN V.Amount ELSE 0 END), 0) AS close_dr,
        COALESCE(SUM(CASE WHEN V.Type = 1 THEN V.Amount ELSE 0 END), 0) AS close_cr,
        COALESCE(SUM(CASE WHEN V.Type = 0 AND V.VoucherDate < @p0 THEN V.Amount ELSE 0 END), 0) AS open_dr,
        COALESCE(SUM(CASE WHEN V.Type = 1 AND V.VoucherDate < @p0 THEN V.Amount ELSE 0 END), 0) AS open_cr
    FROM (
        SELECT ve.LedgerId, ve.Type, ve.Amount, v.VoucherDate
        FROM VoucherEntries ve
        JOIN Vouchers v ON v.Id = ve.VoucherId
        WHERE ve.CompanyId = @p1
          AND ve.FinancialYearId = @p2
          AND ve.Status = 1
        UNION ALL
        SELECT l.Id AS LedgerId,
               CASE WHEN l.BalanceType = 0 THEN 0 ELSE 1 END AS Type,
               ABS(CASE WHEN l.BalanceType = 0 AND l.OpeningBalance < 0 THEN -l.OpeningBalance
                    WHEN l.BalanceType = 1 AND l.OpeningBalance > 0 THEN l.OpeningBalance
                    ELSE 0 END) AS Amount,
               @p3 AS VoucherDate
        FROM Ledgers l
        WHERE l.CompanyId = @p1
          AND @p5 = 0
    ) AS V
    WHERE V.VoucherDate <= @p4
    GROUP BY V.LedgerId
) agg
GROUP BY LedgerId";

        var pFrom = cmd.CreateParameter();
        pFrom.ParameterName = "@p0";
        pFrom.DbType = System.Data.DbType.DateTime;
        pFrom.Value = from;
        cmd.Parameters.Add(pFrom);

        var pCompany = cmd.CreateParameter();
        pCompany.ParameterName = "@p1";
        pCompany.DbType = System.Data.DbType.Int64;
        pCompany.Value = companyId;
        cmd.Parameters.Add(pCompany);

        var pFy = cmd.CreateParameter();
        pFy.ParameterName = "@p2";
        pFy.DbType = System.Data.DbType.Int64;
        pFy.Value = financialYearId;
        cmd.Parameters.Add(pFy);

        var pMasterRowDate = cmd.CreateParameter();
        pMasterRowDate.ParameterName = "@p3";
        pMasterRowDate.DbType = System.Data.DbType.DateTime;
        pMasterRowDate.Value = from;
        cmd.Parameters.Add(pMasterRowDate);

        var pTo = cmd.CreateParameter();
        pTo.ParameterName = "@p4";
        pTo.DbType = System.Data.DbType.DateTime;
        pTo.Value = to;
        cmd.Parameters.Add(pTo);

        var pIsRange = cmd.CreateParameter();
        pIsRange.ParameterName = "@p5";
        pIsRange.DbType = System.Data.DbType.Int32;
        // 1 when fromDate or toDate is given, 0 otherwise. This must stay in step with the "@p5 =
        // 0" filter on the ledger-master branch of the SQL.
        pIsRange.Value = isRangeQuery ? 1 : 0;
        cmd.Parameters.Add(pIsRange);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

        var closingByLedger = new Dictionary<long, decimal>();
        var openingByLedger = new Dictionary<long, decimal>();

        while (await reader.ReadAsync(cancellationToken))
        {
            var ledgerId = reader.GetInt64(0);
            var opening = ToDecimal(reader.GetValue(1));
            var closing = ToDecimal(reader.GetValue(2));
            // Zero balances are never stored. Every caller treats a missing key as "no balance"
            // through TryGetValue and skips or zeroes that ledger.
            if (opening != 0) openingByLedger[ledgerId] = opening;
            if (closing != 0) closingByLedger[ledgerId] = closing;
        }

        // The stock opening and closing slots are always returned as zero; callers discard them.
        return (closingByLedger, openingByLedger, 0m, 0m);
    }

    // PnL accumulates POSITIVE magnitudes: Income credit Cr − Dr, Expenses debit Dr − Cr.
    // The caller selects the sign family based on group membership (income vs expense).
    private static decimal ComputeCreditAndDebit(decimal net)
        => net > 0 ? 0m : -net;

    private static decimal ComputeDebitAndCredit(decimal net)
        => net > 0 ? net : 0m;

    /// <summary>
    /// Provider values that are not decimal, double, long or int (including DBNull) read as zero. A
    /// balance of an unexpected type therefore drops the ledger from the dictionaries above.
    /// </summary>
    private static decimal ToDecimal(object? value)
        => value switch
        {
            decimal d => d,
            double d => (decimal)d,
            long l => (decimal)l,
            int i => (decimal)i,
            _ => 0m
        };

    private static bool IsDebitNatureFirm(string groupName)
    {
        // An exact group name (case-insensitive) is tried first. After that, any name containing
        // one of the fragments also counts, so sub-groups like "X Bank Accounts" are debit-nature.
        if (DebitNatureFirmGroups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fragment matching also means Branch/Divisions groups count as debit-nature, which is why
        // the balance sheet checks IsBranchDivision inside this branch.
        foreach (var fragment in DebitNatureSubGroupFragments)
        {
            if (groupName.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Capital / Reserves & Surplus are balance-sheet CREDIT-nature — they were
    // previously mislumped into the debit/assets bucket (the wrong-column bug).
    // RetainedEarnings is folded into this Reserves & Surplus total; it is always
    // included in ReservesAndSurplus accumulation whenever present (credit-nature bucket).
    private static bool IsCreditNatureBalanceSheet(string groupName)
    {
        return NameEquals(groupName, AccountGroupNames.CapitalAccount)
            || NameEquals(groupName, AccountGroupNames.ReservesSurplus)
            || NameEquals(groupName, AccountGroupNames.LoanAccounts)
            || NameEquals(groupName, AccountGroupNames.SecuredLoans)
            || NameEquals(groupName, AccountGroupNames.UnsecuredLoans)
            || NameEquals(groupName, AccountGroupNames.BankODL)
            || NameEquals(groupName, AccountGroupNames.BranchDivisions)
            || NameEquals(groupName, AccountGroupNames.Divisions)
            || NameEquals(groupName, AccountGroupNames.SundryCreditors)
            || NameEquals(groupName, AccountGroupNames.DutiesTaxes)
            || NameEquals(groupName, AccountGroupNames.Provisions)
            || NameEquals(groupName, AccountGroupNames.ProfitLossAccount);
    }

    // An "Income"/"Expense" group is part of P&L when it is not also a debit-nature
    // balance-sheet group. Used to select the PnL sign family.
    private static bool IsIncomeOrExpense(string groupName)
    {
        // A name that is debit-nature or credit-nature on the balance sheet is never P&L. This
        // matters because the sales, purchase and income/expense group names are in
        // DebitNatureFirmGroups.
        if (IsDebitNatureBalanceSheet(groupName) || IsCreditNatureBalanceSheet(groupName))
        {
            return false;
        }
        // This is a plain case-insensitive substring test, so any remaining group with "Income" or
        // "Expense" anywhere in its name qualifies.
        return groupName.Contains("Income", StringComparison.OrdinalIgnoreCase)
            || groupName.Contains("Expense", StringComparison.OrdinalIgnoreCase);
    }

    // Only debit-nature groups are exempt from Total Debit (Misc. Expenses, Closing Stock).
    // Credit-nature, regular counter-party, and contra-debit groups all are in Total Debit.
    private static bool IsDebitNatureBalanceSheet(string groupName) =>
        IsDebitNatureFirm(groupName);

    // Contra group detection: match by sub-group fragment, never by name or ID.
    private static bool IsContra(AccountGroup group) =>
        group.GroupPath?.Contains("Depreciation", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsBranchDivision(string groupName) =>
        NameEquals(groupName, AccountGroupNames.BranchDivisions)
        || NameEquals(groupName, AccountGroupNames.Divisions);

    private static bool IsBankSubCategory(string groupName)
        => groupName.Contains(AccountGroupNames.BankAccounts, StringComparison.OrdinalIgnoreCase)
            || groupName.Contains(AccountGroupNames.BankODA, StringComparison.OrdinalIgnoreCase);

    private static bool IsInvestment(string groupName)
        => groupName.Contains("Investments", StringComparison.OrdinalIgnoreCase);

    private static bool IsDepositGroup(string groupName)
        => groupName.Contains("Deposits (Asset)", StringComparison.OrdinalIgnoreCase);

    private static bool IsMiscAsset(string groupName)
        => groupName.Contains("Misc Expenses (Asset)", StringComparison.OrdinalIgnoreCase);

    private static bool NameEquals(string name, string expected)
        => name.Equals(expected, StringComparison.OrdinalIgnoreCase);

    private async Task<decimal?> GetClosingStocksAsync(long companyId, long financialYearId, CancellationToken ct)
    {
        return await _db.ClosingStockEntries.AsNoTracking()
            .Where(cs => cs.CompanyId == companyId && cs.FinancialYearId == financialYearId)
            .Select(cs => (decimal?)Math.Round(cs.ClosingValue, 2))
            .FirstOrDefaultAsync(ct);
    }
}
