/*
 * Creates, posts and cancels double-entry accounting vouchers through an EF Core context, writing
 * an audit record after each change. Each public operation opens a transaction only when none is
 * active, and commits or rolls back only the one it opened, so a caller can group several
 * operations in one outer transaction. Create stores a draft voucher and its lines after checking
 * the company, financial year, period locks, ledgers and balance. Post locks the row, repeats the
 * checks and assigns a sequence number. Cancel leaves the original lines alone, posts a
 * mirror-image reversal voucher dated today and marks the original cancelled.
 */
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

public sealed class VoucherService : IVoucherService
{
    /// <summary>
    /// ValidateEntries accepts only these two values, so any other BalanceType value, including an
    /// out-of-range cast, makes an entry invalid.
    /// </summary>
    private static readonly HashSet<BalanceType> ValidEntryTypes = [BalanceType.Debit, BalanceType.Credit];

    private readonly FinanceDbContext _db;
    private readonly IAuditService _audit;

    public VoucherService(FinanceDbContext dbContext, IAuditService audit)
    {
        _db = dbContext;
        _audit = audit;
    }

    public async Task<CreateVoucherResult> CreateVoucherAsync(CreateVoucherRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // If the caller already has a transaction, this method neither commits nor rolls back, and
        // transaction stays null, so the finally block disposes nothing.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // A null or empty key skips the lookup, so every such request makes a new voucher. A
            // matching key within the same company returns the earlier id even if the new
            // request's entries differ.
            if (!string.IsNullOrEmpty(request.IdempotencyKey))
            {
                var existingId = await _db.Vouchers
                    .Where(v => v.CompanyId == request.CompanyId && v.IdempotencyKey == request.IdempotencyKey)
                    .Select(v => (long?)v.Id)
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingId.HasValue)
                {
                    // The replay path has only read data, but it still commits its own transaction
                    // before returning; the finally block then disposes it.
                    if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
                    return new CreateVoucherResult(existingId.Value, IdempotentReplay: true);
                }
            }

            // These checks run before the balance check, so a non-positive ledger id fails here as
            // INVALID_LEDGER rather than later as a missing ledger.
            await AssertCompanyAndFyOpenAsync(request.CompanyId, request.FinancialYearId, cancellationToken);
            await AssertPeriodNotLockedAsync(request.CompanyId, request.VoucherDate, cancellationToken);
            await AssertLedgersBelongToCompanyAsync(request.CompanyId, request.Entries.Select(e => e.LedgerId), cancellationToken);

            // The sums come back unrounded and are rounded only when stored on the header.
            var (totalDebit, totalCredit) = ValidateEntries(request.Entries);

            // The type is matched by code within the company and must be active; an inactive type
            // gives the same error as an unknown code.
            var voucherType = await _db.VoucherTypes
                .Where(vt => vt.CompanyId == request.CompanyId && vt.Code == request.VoucherTypeCode && vt.IsActive)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new AccountingException("INVALID_VOUCHER_TYPE", $"Voucher type {request.VoucherTypeCode} is not configured for this company.");

            var voucher = new Voucher
            {
                CompanyId = request.CompanyId,
                FinancialYearId = request.FinancialYearId,
                BranchId = request.BranchId,
                VoucherTypeId = voucherType.Id,
                VoucherDate = request.VoucherDate,
                ReferenceNumber = request.ReferenceNumber,
                Narration = request.Narration,
                Status = VoucherStatus.Draft,
                TotalDebit = Round(totalDebit),
                TotalCredit = Round(totalCredit),
                IdempotencyKey = request.IdempotencyKey,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            };
            _db.Vouchers.Add(voucher);
            // The header is saved first so that the Id assigned on save can go into each line's
            // VoucherId.
            await _db.SaveChangesAsync(cancellationToken);

            // Lines are numbered from 1 in request order, and each line copies the company,
            // financial year and date from the header.
            short lineNo = 1;
            foreach (var entry in request.Entries)
            {
                _db.VoucherEntries.Add(new VoucherEntry
                {
                    VoucherId = voucher.Id,
                    CompanyId = request.CompanyId,
                    FinancialYearId = request.FinancialYearId,
                    VoucherDate = request.VoucherDate,
                    LineNo = lineNo++,
                    LedgerId = entry.LedgerId,
                    EntryType = entry.EntryType,
                    Amount = Round(entry.Amount),
                    Narration = entry.Narration,
                    CostCentreId = entry.CostCentreId,
                    Status = VoucherStatus.Draft,
                    CreatedAt = DateTime.UtcNow,
                });
            }
            await _db.SaveChangesAsync(cancellationToken);

            // The audit payload holds the request's entries as sent, not the rounded amounts that
            // were stored.
            await _audit.LogAsync(userId, "create", "voucher", voucher.Id, null,
                new { request.VoucherTypeCode, request.VoucherDate, Entries = request.Entries }, null, null, null, request.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CreateVoucherResult(voucher.Id, IdempotentReplay: false);
        }
        catch
        {
            // With an outer transaction, the exception only propagates, and the outer owner
            // decides whether to roll back.
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Moves a draft to posted under a row lock, numbering it only now, so drafts never use up a
    /// sequence number.
    /// </summary>
    public async Task<PostVoucherResult> PostVoucherAsync(long voucherId, long userId, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // The FOR UPDATE lock lasts until the enclosing transaction ends, so two concurrent
            // posts or cancels of one voucher run one after the other, and the second one sees the
            // status the first one wrote.
            var voucher = await LockVoucherAsync(voucherId, cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Voucher not found.");

            if (voucher.Status != VoucherStatus.Draft)
                throw new AccountingException("INVALID_STATE", $"Only a draft voucher can be posted (current status: {voucher.Status.ToString().ToLowerInvariant()}).");

            // Company, year and period are checked again because they may have been locked or
            // closed since the draft was saved.
            await AssertCompanyAndFyOpenAsync(voucher.CompanyId, voucher.FinancialYearId, cancellationToken);
            await AssertPeriodNotLockedAsync(voucher.CompanyId, voucher.VoucherDate, cancellationToken);

            var entries = await _db.VoucherEntries.Where(e => e.VoucherId == voucherId).ToListAsync(cancellationToken);
            // The stored lines are revalidated; the returned totals are not used here.
            ValidateEntries(entries.Select(e => new VoucherEntryInput { LedgerId = e.LedgerId, EntryType = e.EntryType, Amount = e.Amount }).ToList());
            await AssertLedgersBelongToCompanyAsync(voucher.CompanyId, entries.Select(e => e.LedgerId), cancellationToken);

            var voucherType = await _db.VoucherTypes.FirstAsync(vt => vt.Id == voucher.VoucherTypeId, cancellationToken);
            var financialYear = await _db.FinancialYears.FirstAsync(fy => fy.Id == voucher.FinancialYearId, cancellationToken);

            // A null branch becomes 0 in the counter key, so vouchers with no branch share one
            // sequence per company, year and type.
            var voucherNumber = await NextVoucherNumberAsync(voucher.CompanyId, voucher.FinancialYearId, voucher.VoucherTypeId, voucher.BranchId ?? 0, voucherType, financialYear, cancellationToken);

            voucher.Status = VoucherStatus.Posted;
            voucher.VoucherNumber = voucherNumber;
            voucher.PostedBy = userId;
            voucher.PostedAt = DateTime.UtcNow;
            foreach (var entry in entries)
                entry.Status = VoucherStatus.Posted;
            // One save writes the header and every line status together.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "post", "voucher", voucherId, null,
                new { voucherNumber }, null, null, null, voucher.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new PostVoucherResult(voucherId, voucherNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Reverses a posted voucher by creating and posting a second voucher with debit and credit
    /// swapped, then marks the original cancelled inside the same transaction.
    /// </summary>
    public async Task<CancelVoucherResult> CancelVoucherAsync(long voucherId, long userId, string reason, CancellationToken cancellationToken = default)
    {
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var voucher = await LockVoucherAsync(voucherId, cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Voucher not found.");

            // Drafts and already-cancelled vouchers are rejected, so a voucher can be reversed at
            // most once through this path.
            if (voucher.Status != VoucherStatus.Posted)
                throw new AccountingException("INVALID_STATE", $"Only a posted voucher can be cancelled (current status: {voucher.Status.ToString().ToLowerInvariant()}).");

            // The reversal keeps the original's financial year id while its date is today's UTC
            // date.
            await AssertCompanyAndFyOpenAsync(voucher.CompanyId, voucher.FinancialYearId, cancellationToken);

            // Ordering by LineNo keeps the reversal's line order the same as the original's.
            var originalEntries = await _db.VoucherEntries.Where(e => e.VoucherId == voucherId).OrderBy(e => e.LineNo).ToListAsync(cancellationToken);
            var voucherType = await _db.VoucherTypes.FirstAsync(vt => vt.Id == voucher.VoucherTypeId, cancellationToken);
            var financialYear = await _db.FinancialYears.FirstAsync(fy => fy.Id == voucher.FinancialYearId, cancellationToken);

            // For example, Prefix "JV", year code "FY1", voucher id 42 and reason "dup" give the
            // line narration "Reversal of JV/FY1 voucher #42 — dup".
            var reasonPart = string.IsNullOrEmpty(reason) ? "" : $" — {reason}";
            var lineNarration = $"Reversal of {voucherType.Prefix}/{financialYear.Code} voucher #{voucher.Id}{reasonPart}";
            // Each side is swapped and the amount is kept, so the reversal's debit total equals
            // the original's credit total and the reverse.
            var reversedEntries = originalEntries.Select(e => new VoucherEntryInput
            {
                LedgerId = e.LedgerId,
                EntryType = e.EntryType == BalanceType.Debit ? BalanceType.Credit : BalanceType.Debit,
                Amount = e.Amount,
                Narration = lineNarration,
                CostCentreId = e.CostCentreId,
            }).ToList();

            var (totalDebit, totalCredit) = ValidateEntries(reversedEntries);
            // This is the UTC date, so near midnight it can differ from the local calendar day.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);

            // The reversal gets its own number and sequence slot; the original
            // entries are left as they are and balances net out through the reversal.
            var reversal = new Voucher
            {
                CompanyId = voucher.CompanyId,
                FinancialYearId = voucher.FinancialYearId,
                BranchId = voucher.BranchId,
                VoucherTypeId = voucher.VoucherTypeId,
                VoucherDate = today,
                ReferenceNumber = voucher.VoucherNumber,
                Narration = $"Reversal of voucher #{voucher.Id}{reasonPart}",
                Status = VoucherStatus.Draft,
                TotalDebit = Round(totalDebit), TotalCredit = Round(totalCredit),
                ReversalOfVoucherId = voucher.Id,
                CreatedBy = userId,
                CreatedAt = DateTime.UtcNow,
            };
            _db.Vouchers.Add(reversal);
            // As in create, the header is saved first so its Id is available for the lines.
            await _db.SaveChangesAsync(cancellationToken);

            short lineNo = 1;
            foreach (var entry in reversedEntries)
            {
                _db.VoucherEntries.Add(new VoucherEntry
                {
                    VoucherId = reversal.Id,
                    CompanyId = voucher.CompanyId,
                    FinancialYearId = voucher.FinancialYearId,
                    VoucherDate = today,
                    LineNo = lineNo++,
                    LedgerId = entry.LedgerId,
                    EntryType = entry.EntryType,
                    Amount = Round(entry.Amount),
                    Narration = entry.Narration,
                    CostCentreId = entry.CostCentreId,
                    Status = VoucherStatus.Draft,
                    CreatedAt = DateTime.UtcNow,
                });
            }
            await _db.SaveChangesAsync(cancellationToken);

            // The reversal takes the next number from the same counter scope as the original
            // voucher.
            var reversalNumber = await NextVoucherNumberAsync(voucher.CompanyId, voucher.FinancialYearId, voucher.VoucherTypeId, voucher.BranchId ?? 0, voucherType, financialYear, cancellationToken);
            reversal.Status = VoucherStatus.Posted;
            reversal.VoucherNumber = reversalNumber;
            reversal.PostedBy = userId;
            reversal.PostedAt = DateTime.UtcNow;
            // The reload returns the instances the context already tracks, so the status changes
            // below are written by the next save.
            foreach (var entry in await _db.VoucherEntries.Where(e => e.VoucherId == reversal.Id).ToListAsync(cancellationToken))
                entry.Status = VoucherStatus.Posted;

            // Only the header becomes Cancelled; the original lines keep their Posted status and
            // are netted off by the reversal.
            voucher.Status = VoucherStatus.Cancelled;
            voucher.CancelledBy = userId;
            voucher.CancelledAt = DateTime.UtcNow;
            voucher.CancelReason = reason;
            // This one save writes the posted reversal and the cancelled original together.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "cancel", "voucher", voucherId, null,
                new { reversalVoucherId = reversal.Id, reversalNumber }, reason, null, null, voucher.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new CancelVoucherResult(voucherId, reversal.Id, reversalNumber);
        }
        catch
        {
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Checks run in a fixed order: missing or inactive company, then locked company, then a year
    /// that is missing or belongs to another company, then a closed year. The first failure throws,
    /// and both entities are returned when all checks pass.
    /// </summary>
    public async Task<(Company, FinancialYear)> AssertCompanyAndFyOpenAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company is null || !company.IsActive)
            throw new AccountingException("INVALID_COMPANY", "Company not found or inactive.");
        if (company.IsLocked)
            throw new AccountingException("COMPANY_LOCKED", "This company is locked for editing.");

        var financialYear = await _db.FinancialYears.FirstOrDefaultAsync(fy => fy.Id == financialYearId && fy.CompanyId == companyId, cancellationToken)
            ?? throw new AccountingException("INVALID_FY", "Financial year not found for this company.");
        if (financialYear.IsClosed)
            throw new AccountingException("FY_CLOSED", $"Financial year {financialYear.Code} is closed. Reopen it before posting.");

        return (company, financialYear);
    }

    /// <summary>
    /// The bounds are inclusive, so a voucher dated on PeriodStart or PeriodEnd is blocked.
    /// Inactive locks are ignored, and any one active lock covering the date is enough to throw.
    /// </summary>
    private async Task AssertPeriodNotLockedAsync(long companyId, DateOnly voucherDate, CancellationToken cancellationToken)
    {
        var locked = await _db.PeriodLocks.AnyAsync(pl =>
            pl.CompanyId == companyId && pl.IsActive && voucherDate >= pl.PeriodStart && voucherDate <= pl.PeriodEnd, cancellationToken);
        if (locked)
            throw new AccountingException("PERIOD_LOCKED", $"The period covering {voucherDate:yyyy-MM-dd} is locked for posting. An authorized user must unlock it first.");
    }

    /// <summary>
    /// Duplicate ids are checked once, and an empty list passes. A ledger that belongs to another
    /// company looks the same as one that does not exist.
    /// </summary>
    public async Task AssertLedgersBelongToCompanyAsync(long companyId, IEnumerable<long> ledgerIds, CancellationToken cancellationToken = default)
    {
        var unique = ledgerIds.Distinct().ToList();
        var found = await _db.Ledgers.Where(l => l.CompanyId == companyId && unique.Contains(l.Id))
            .Select(l => new { l.Id, l.IsActive }).ToDictionaryAsync(l => l.Id, cancellationToken);
        // The ids are checked in order of first appearance, so the error names the first bad
        // ledger.
        foreach (var id in unique)
        {
            if (!found.TryGetValue(id, out var ledger))
                throw new AccountingException("INVALID_LEDGER", $"Ledger #{id} does not belong to this company.");
            if (!ledger.IsActive)
                throw new AccountingException("INVALID_LEDGER", $"Ledger #{id} is disabled and cannot be used.");
        }
    }

    /// <summary>
    /// A pure check with no database access that both create and post use. It needs at least two
    /// lines, then a positive ledger id, a debit or credit type and a positive amount on each line,
    /// with line numbers in the messages starting at 1.
    /// </summary>
    public static (decimal totalDebit, decimal totalCredit) ValidateEntries(IReadOnlyList<VoucherEntryInput> entries)
    {
        if (entries.Count < 2)
            throw new AccountingException("INVALID_VOUCHER", "A voucher needs at least two accounting entries.");

        decimal debit = 0, credit = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e.LedgerId <= 0)
                throw new AccountingException("INVALID_VOUCHER", $"Entry {i + 1} is missing a ledger.");
            if (!ValidEntryTypes.Contains(e.EntryType))
                throw new AccountingException("INVALID_VOUCHER", $"Entry {i + 1} must be debit or credit.");
            if (e.Amount <= 0)
                throw new AccountingException("INVALID_VOUCHER", $"Entry {i + 1} amount must be greater than zero.");
            // Because the type was checked just above, anything that is not a debit here is a
            // credit.
            if (e.EntryType == BalanceType.Debit) debit += e.Amount; else credit += e.Amount;
        }

        // The totals are compared after rounding to two places: debits of 1.004 against credits of
        // 1.00 both round to 1.00 and pass, while the unrounded sums are returned.
        if (Round(debit) != Round(credit))
            throw new AccountingException("UNBALANCED_VOUCHER",
                $"Total debit (₹{Round(debit):F2}) does not equal total credit (₹{Round(credit):F2}). The voucher was not saved.");

        return (debit, credit);
    }

    /// <summary>
    /// The voucher id is passed as a parameter by FromSqlInterpolated. The row lock has effect only
    /// inside a transaction, which every caller in this class has, either its own or an outer one.
    /// </summary>
    private async Task<Voucher?> LockVoucherAsync(long voucherId, CancellationToken cancellationToken) =>
        await _db.Vouchers.FromSqlInterpolated($"SELECT * FROM tbl_fin_voucher WHERE id = {voucherId} FOR UPDATE")
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// The counter is one row per company, financial year, voucher type and branch. The first call
    /// inserts 1, and later calls add one to it. For example, Prefix "JV", year code "FY1",
    /// NumberWidth 4 and counter 7 give "JV/FY1/0007".
    /// </summary>
    private async Task<string> NextVoucherNumberAsync(long companyId, long financialYearId, long voucherTypeId, long branchId, VoucherType voucherType, FinancialYear financialYear, CancellationToken cancellationToken)
    {
        // Atomic per-scope counter. LAST_INSERT_ID(expr) makes the incremented
        // value readable per-connection, so the read below is safe against
        // concurrent callers and resets per FY / voucher type / branch.
        await _db.Database.ExecuteSqlInterpolatedAsync($@"INSERT INTO tbl_fin_voucher_sequence (company_id, financial_year_id, voucher_type_id, branch_id, last_number)
VALUES ({companyId}, {financialYearId}, {voucherTypeId}, {branchId}, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE last_number = LAST_INSERT_ID(last_number + 1)", cancellationToken);

        // SqlQueryRaw for a scalar type reads a column named Value, which is why the result is
        // aliased.
        var number = await _db.Database.SqlQueryRaw<long>("SELECT LAST_INSERT_ID() AS `Value`").FirstAsync(cancellationToken);

        // PadLeft never shortens the number, so counter 12345 with width 4 stays "12345".
        return $"{voucherType.Prefix}/{financialYear.Code}/{number.ToString().PadLeft(voucherType.NumberWidth, '0')}";
    }

    /// <summary>
    /// Rounds to two places with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, where banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
