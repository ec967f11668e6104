/*
 * Keeps a bank ledger's imported statement lines in step with the posted book entries on that
 * ledger, and also serves saved column mappings and a cheque register. CSV text goes through
 * BankStatementCsvParser and a saved or supplied column mapping, and becomes statement lines that
 * start Unmatched. AutoMatchAsync proposes vouchers for those lines. A person then confirms,
 * replaces, excludes or unlinks each proposal, and the line's status and MatchedVoucherId are the
 * shared state every later step reads. The reconciliation report and the bank-charge shortcut both
 * depend on which voucher ids are currently held by Matched or ManuallyMatched lines.
 */
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Services;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreRa.Infrastructure.Services;

/// <summary>
/// Imports a bank statement, auto-matches it against book entries on the bank
/// ledger, and reviews/confirms the matches.
///
/// A match is a reconciliation flag only — it never touches the ledger balance; the matched book voucher
/// was already posted when it was created.
///
/// One confidence band engine: an amount+side pair within ±2 days -> Suggested/High; an amount+side pair
/// within ±7 days -> Suggested/Low; everything else stays Unmatched for manual match. Suggested is a
/// SUGGESTION — a human confirms it.
/// </summary>
public sealed class BankReconciliationService : IBankReconciliationService
{
    /// <summary>
    /// The service reads and writes statement lines, mappings and cheques directly through the
    /// context. It goes through the voucher service only to create and post vouchers, and through
    /// the report service only for the ledger's closing balance.
    /// </summary>
    private readonly FinanceDbContext _dbContext;
    private readonly IVoucherService _vouchers;
    private readonly IAccountingReportService _accountingReports;
    private readonly RenreRa.Application.Interfaces.IAuditService _audit;

    public BankReconciliationService(FinanceDbContext dbContext, IVoucherService vouchers, IAccountingReportService accountingReports, RenreRa.Application.Interfaces.IAuditService audit)
    {
        _dbContext = dbContext;
        _vouchers = vouchers;
        _accountingReports = accountingReports;
        _audit = audit;
    }

    public async Task<IReadOnlyList<BankImportMappingDto>> ListImportMappingsAsync(long companyId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.BankImportMappings
            .Where(m => m.CompanyId == companyId)
            .OrderBy(m => m.Name)
            .Select(m => new BankImportMappingDto(m.Id, m.BankLedgerId, m.Name, m.DateCol, m.ValueDateCol, m.DescriptionCol, m.ReferenceCol, m.DebitCol, m.CreditCol, m.BalanceCol))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Works as an upsert keyed on company plus mapping name. Saving under an existing name
    /// overwrites that mapping's ledger and every column, while a new name always inserts a new
    /// row.
    /// </summary>
    public async Task<long> SaveImportMappingAsync(long companyId, SaveBankImportMappingRequest request, CancellationToken cancellationToken = default)
    {
        var existing = await _dbContext.BankImportMappings.FirstOrDefaultAsync(m => m.CompanyId == companyId && m.Name == request.Name, cancellationToken);
        if (existing != null)
        {
            existing.BankLedgerId = request.BankLedgerId;
            existing.DateCol = request.Mapping.DateCol;
            existing.ValueDateCol = request.Mapping.ValueDateCol;
            existing.DescriptionCol = request.Mapping.DescriptionCol;
            existing.ReferenceCol = request.Mapping.ReferenceCol;
            existing.DebitCol = request.Mapping.DebitCol;
            existing.CreditCol = request.Mapping.CreditCol;
            existing.BalanceCol = request.Mapping.BalanceCol;
            await _dbContext.SaveChangesAsync(cancellationToken);
            return existing.Id;
        }

        var mapping = new Domain.Entities.BankImportMapping
        {
            CompanyId = companyId,
            BankLedgerId = request.BankLedgerId,
            Name = request.Name,
            DateCol = request.Mapping.DateCol,
            ValueDateCol = request.Mapping.ValueDateCol,
            DescriptionCol = request.Mapping.DescriptionCol,
            ReferenceCol = request.Mapping.ReferenceCol,
            DebitCol = request.Mapping.DebitCol,
            CreditCol = request.Mapping.CreditCol,
            BalanceCol = request.Mapping.BalanceCol,
            CreatedAt = DateTime.UtcNow
        };
        _dbContext.BankImportMappings.Add(mapping);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return mapping.Id;
    }

    /// <summary>
    /// Writes nothing. The whole file is parsed and every row is mapped, so TotalRows counts all
    /// rows, but only the first previewLimit mapped rows are returned; the default of 20 returns
    /// rows 1–20.
    /// </summary>
    public ImportPreviewResult PreviewImport(string fileText, BankColumnMapping mapping, int previewLimit = 20)
    {
        var parsed = BankStatementCsvParser.Parse(fileText);
        var mapped = parsed.Rows.Select(r => BankStatementCsvParser.ApplyMapping(r, mapping)).ToList();
        return new ImportPreviewResult(parsed.Headers, parsed.Rows.Count, mapped.Take(previewLimit).ToList());
    }

    public async Task<ImportStatementResult> ImportStatementAsync(long companyId, long bankLedgerId, string fileText, BankColumnMapping mapping, long userId, CancellationToken cancellationToken = default)
    {
        var parsed = BankStatementCsvParser.Parse(fileText);
        // The batch tag is the current Unix time in milliseconds, a dash, and a random number from
        // 0 to 99,999. Every line stored by this call shares it, and the audit entry and the
        // result echo it.
        var importBatch = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Random.Shared.Next(100_000)}";
        var inserted = 0;
        var skipped = 0;

        foreach (var row in parsed.Rows)
        {
            var mapped = BankStatementCsvParser.ApplyMapping(row, mapping);
            // A row whose mapped transaction date is null is counted as skipped and never reaches
            // the database. Rows with no amounts still get stored.
            if (mapped.TxnDate == null)
            {
                skipped++;
                continue;
            }

            var line = new Domain.Entities.BankStatementLine
            {
                CompanyId = companyId,
                BankLedgerId = bankLedgerId,
                ImportBatch = importBatch,
                TxnDate = mapped.TxnDate.Value,
                ValueDate = mapped.ValueDate,
                Description = mapped.Description,
                Reference = mapped.Reference,
                Debit = mapped.Debit,
                Credit = mapped.Credit,
                Balance = mapped.Balance,
                Status = BankStatementLineStatus.Unmatched,
                ImportedBy = userId,
                CreatedAt = DateTime.UtcNow
            };
            _dbContext.BankStatementLines.Add(line);
            try
            {
                // Saving row by row lets one rejected row fail on its own, without rolling back
                // the rows already stored before it.
                await _dbContext.SaveChangesAsync(cancellationToken);
                inserted++;
            }
            catch (DbUpdateException)
            {
                // The row could not be stored (e.g. it was already imported) — skip it.
                _dbContext.Entry(line).State = EntityState.Detached;
                // The failed line has to be detached first. Otherwise it would stay Added in the
                // change tracker, and every later SaveChangesAsync in this loop would try to
                // insert it again and fail.
                skipped++;
            }
        }

        // One audit entry is written per import, after the loop, and it records the counts rather
        // than the individual lines.
        await _audit.LogAsync(userId, "create", "bank_import", null, null, new { BankLedgerId = bankLedgerId, ImportBatch = importBatch, Inserted = inserted, Skipped = skipped }, companyId: companyId, cancellationToken: cancellationToken);
        // TotalRows is every parsed row, so inserted plus skipped always equals it.
        return new ImportStatementResult(importBatch, parsed.Rows.Count, inserted, skipped);
    }

    public async Task<IReadOnlyList<BankStatementLineDto>> ListStatementLinesAsync(long companyId, long bankLedgerId, string? status = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.BankStatementLines.Where(l => l.CompanyId == companyId && l.BankLedgerId == bankLedgerId);
        if (status != null)
        {
            // Status text is matched case-insensitively against the enum names, so "suggested" and
            // "Suggested" both work. An unrecognised name throws from Enum.Parse instead of
            // returning an empty list.
            var parsedStatus = Enum.Parse<BankStatementLineStatus>(status, ignoreCase: true);
            query = query.Where(l => l.Status == parsedStatus);
        }

        // Returns at most the 500 newest lines, ordered by transaction date and then by id. Status
        // and confidence come back as lower-case enum names, and confidence is null when none is
        // set.
        return await query
            .OrderByDescending(l => l.TxnDate)
            .ThenByDescending(l => l.Id)
            .Take(500)
            .Select(l => new BankStatementLineDto(l.Id, l.BankLedgerId, l.TxnDate, l.ValueDate, l.Description, l.Reference, l.Debit, l.Credit, l.Balance, l.Status.ToString().ToLower(), l.MatchConfidence == null ? null : l.MatchConfidence.ToString()!.ToLower(), l.MatchedVoucherId))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Considers only Unmatched and Unlinked lines, so lines that are Suggested, Matched,
    /// ManuallyMatched or Excluded are never re-proposed. The return value reports the lines
    /// examined and the suggestions made.
    /// </summary>
    public async Task<AutoMatchResult> AutoMatchAsync(long companyId, long bankLedgerId, long userId, CancellationToken cancellationToken = default)
    {
        var lines = await _dbContext.BankStatementLines
            .Where(l => l.CompanyId == companyId && l.BankLedgerId == bankLedgerId && (l.Status == BankStatementLineStatus.Unmatched || l.Status == BankStatementLineStatus.Unlinked))
            .ToListAsync(cancellationToken);

        // Vouchers already matched, or suggested, by a line on this ledger are excluded from the candidates.
        var alreadyMatchedVoucherIds = await _dbContext.BankStatementLines
            .Where(l => l.BankLedgerId == bankLedgerId && l.MatchedVoucherId != null && (l.Status == BankStatementLineStatus.Matched || l.Status == BankStatementLineStatus.ManuallyMatched || l.Status == BankStatementLineStatus.Suggested))
            .Select(l => l.MatchedVoucherId!.Value)
            .ToListAsync(cancellationToken);

        // Candidates are posted bank-ledger entries joined to their voucher. A voucher with
        // several entries on this ledger shows up as several candidates with the same VoucherId.
        var candidates = await _dbContext.VoucherEntries
            .Where(e => e.CompanyId == companyId && e.LedgerId == bankLedgerId && e.Status == VoucherStatus.Posted && !alreadyMatchedVoucherIds.Contains(e.VoucherId))
            .Join(_dbContext.Vouchers, e => e.VoucherId, v => v.Id, (e, v) => new
            {
                e.VoucherId,
                e.EntryType,
                e.Amount,
                e.VoucherDate,
                e.Narration,
                VoucherNumber = v.VoucherNumber,
                Reference = v.ReferenceNumber
            })
            .ToListAsync(cancellationToken);

        var suggestedCount = 0;

        foreach (var line in lines)
        {
            // A statement credit is money into the bank, which shows as a Debit on the bank ledger
            // in the books, and the other way round. For example, a statement credit of 500 looks
            // for a book Debit entry of exactly 500.
            var wantedType = line.Credit > 0 ? BalanceType.Debit : BalanceType.Credit;
            // When Credit is positive it wins and Debit is ignored. A line with both at zero is
            // skipped and keeps its status.
            var amount = line.Credit > 0 ? line.Credit : line.Debit;
            if (amount == 0) continue;

            // Nearest candidate by |date delta| wins; on a tie the first one found stays.
            (long VoucherId, int Delta, MatchConfidence Confidence)? best = null;
            foreach (var candidate in candidates)
            {
                if (candidate.EntryType != wantedType) continue;
                if (candidate.Amount != amount) continue;
                // The gap is counted in whole days between the statement's transaction date and
                // the entry's voucher date, in either direction. With the line on day 10: a
                // voucher on day 12 gives 2, which is High; day 13 gives 3, which is Low; day 18
                // gives 8, which is dropped.
                var delta = Math.Abs((line.TxnDate.ToDateTime(TimeOnly.MinValue) - candidate.VoucherDate.ToDateTime(TimeOnly.MinValue)).Days);
                var confidence = delta <= 2
                    ? MatchConfidence.High
                    : delta <= 7
                        ? MatchConfidence.Low
                        : (MatchConfidence?)null;
                if (confidence == null) continue;
                if (best == null || delta < best.Value.Delta)
                    best = (candidate.VoucherId, delta, confidence.Value);
            }

            if (best == null) continue;
            // The line only becomes Suggested here. Nothing is booked, and the proposal holds no
            // ledger effect until ConfirmMatchAsync or a later unlink.
            line.Status = BankStatementLineStatus.Suggested;
            line.MatchConfidence = best.Value.Confidence;
            line.MatchedVoucherId = best.Value.VoucherId;
            // A voucher is suggested for one line only.
            candidates.RemoveAll(c => c.VoucherId == best.Value.VoucherId);
            suggestedCount++;
        }

        // All suggestions are saved together after the loop, so a failure or cancellation before
        // this point stores none of them.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return new AutoMatchResult(lines.Count, suggestedCount);
    }

    /// <summary>
    /// Only Suggested moves to Matched. The voucher id and the confidence set by AutoMatchAsync
    /// stay as they were.
    /// </summary>
    public async Task ConfirmMatchAsync(long lineId, CancellationToken cancellationToken = default)
    {
        var line = await _dbContext.BankStatementLines.FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Statement line not found.");
        if (line.Status != BankStatementLineStatus.Suggested)
            throw new AccountingException("INVALID_STATE", "Only a suggested match can be confirmed.");

        line.Status = BankStatementLineStatus.Matched;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task ManualMatchAsync(long lineId, long voucherId, CancellationToken cancellationToken = default)
    {
        var line = await _dbContext.BankStatementLines.FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Statement line not found.");

        // Two checks run in turn: the voucher must be posted, and then it must have a posted entry
        // on this line's bank ledger. A missing voucher and a voucher on another ledger give
        // different error codes.
        var voucherPosted = await _dbContext.Vouchers.AnyAsync(v => v.Id == voucherId && v.Status == VoucherStatus.Posted, cancellationToken);
        if (!voucherPosted)
            throw new AccountingException("NOT_FOUND", "Posted voucher not found.");

        var entry = await _dbContext.VoucherEntries.FirstOrDefaultAsync(e => e.VoucherId == voucherId && e.LedgerId == line.BankLedgerId && e.Status == VoucherStatus.Posted, cancellationToken)
            ?? throw new AccountingException("INVALID_MATCH", "That voucher has no entry on this bank ledger.");

        var amount = line.Credit > 0 ? line.Credit : line.Debit;
        var expectedType = line.Credit > 0 ? BalanceType.Debit : BalanceType.Credit;
        // Uses the same side rule as AutoMatchAsync, but with no date window. Only the first
        // matching entry found is compared, and amount and side must be exactly equal.
        if (entry.EntryType != expectedType || entry.Amount != amount)
            throw new AccountingException("INVALID_MATCH", "The voucher amount/side does not match this statement line.");

        line.Status = BankStatementLineStatus.ManuallyMatched;
        line.MatchedVoucherId = voucherId;
        // Confidence is cleared because a manual match is not graded; the ManuallyMatched status
        // marks it instead.
        line.MatchConfidence = null;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Does nothing for an unknown id. Any status can be excluded, and MatchedVoucherId is left in
    /// place. Excluded is not one of the statuses that hold a voucher, though, so that voucher
    /// becomes a candidate for AutoMatchAsync and counts as uncleared again.
    /// </summary>
    public async Task ExcludeLineAsync(long lineId, CancellationToken cancellationToken = default)
    {
        var line = await _dbContext.BankStatementLines.FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken);
        if (line == null) return;
        line.Status = BankStatementLineStatus.Excluded;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task UnmatchLineAsync(long lineId, CancellationToken cancellationToken = default)
    {
        var line = await _dbContext.BankStatementLines.FirstOrDefaultAsync(l => l.Id == lineId, cancellationToken);
        if (line == null) return;
        // Unlinked lines are picked up by AutoMatchAsync just as Unmatched ones are, so the next
        // auto-match run may propose a voucher for them again.
        line.Status = BankStatementLineStatus.Unlinked;
        line.MatchedVoucherId = null;
        line.MatchConfidence = null;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Active book entries on the bank ledger whose voucher is not yet matched to a statement line.
    /// </summary>
    private async Task<IReadOnlyList<UnclearedBookEntryDto>> GetUnclearedBookEntriesAsync(long companyId, long bankLedgerId, CancellationToken cancellationToken)
    {
        // Unlike AutoMatchAsync, Suggested lines are not counted here. A voucher that is only
        // suggested still appears as uncleared until someone confirms it or matches it manually.
        var alreadyMatchedVoucherIds = await _dbContext.BankStatementLines
            .Where(l => l.BankLedgerId == bankLedgerId && l.MatchedVoucherId != null && (l.Status == BankStatementLineStatus.Matched || l.Status == BankStatementLineStatus.ManuallyMatched))
            .Select(l => l.MatchedVoucherId!.Value)
            .ToListAsync(cancellationToken);

        return await _dbContext.VoucherEntries
            .Where(e => e.CompanyId == companyId && e.LedgerId == bankLedgerId && e.Status == VoucherStatus.Posted && !alreadyMatchedVoucherIds.Contains(e.VoucherId))
            .Join(_dbContext.Vouchers, e => e.VoucherId, v => v.Id, (e, v) => new { e, v })
            .OrderBy(x => x.e.VoucherDate)
            .Select(x => new UnclearedBookEntryDto(
                x.e.Id,
                x.e.EntryType.ToString().ToLower(),
                x.e.Amount,
                x.e.VoucherDate,
                x.e.Narration,
                x.v.VoucherNumber))
            .ToListAsync(cancellationToken);
    }

    /// <summary>The bank position as of <paramref name="asOfDate"/> — book balance less uncleared deposits plus uncleared payments, compared with the statement's reported balance (the latest imported line carrying a balance). Pure read.</summary>
    public async Task<ReconciliationReportDto> GetReconciliationReportAsync(long companyId, long financialYearId, long bankLedgerId, DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        var bookLedger = await _accountingReports.GetLedgerReportAsync(companyId, financialYearId, bankLedgerId, null, asOfDate, cancellationToken);
        // The balance is signed so that Dr is positive and anything else is negative. For example,
        // a closing of 300 Cr becomes -300.
        var bookBalance = bookLedger.Closing.Side == "Dr" ? bookLedger.Closing.Amount : -bookLedger.Closing.Amount;

        var uncleared = await GetUnclearedBookEntriesAsync(companyId, bankLedgerId, cancellationToken);
        var unclearedDepositRows = uncleared.Where(e => e.EntryType == "debit").ToList();
        var unclearedPaymentRows = uncleared.Where(e => e.EntryType == "credit").ToList();
        var unclearedDeposits = unclearedDepositRows.Sum(e => e.Amount);
        var unclearedPayments = unclearedPaymentRows.Sum(e => e.Amount);
        // Deposits booked but not yet on the statement are taken out, and payments booked but not
        // yet cleared are added back. For example, book 10,000, uncleared deposits 1,500 and
        // uncleared payments 400 give 8,900.
        var expectedBankPosition = bookBalance - unclearedDeposits + unclearedPayments;

        // Takes the balance from the line with the latest transaction date, using the highest id
        // on ties, among all imported lines that carry a balance. When no line has one,
        // StatementBalance and Difference are both null.
        var statementBalance = await _dbContext.BankStatementLines
            .Where(l => l.CompanyId == companyId && l.BankLedgerId == bankLedgerId && l.Balance != null)
            .OrderByDescending(l => l.TxnDate)
            .ThenByDescending(l => l.Id)
            .Select(l => (decimal?)l.Balance)
            .FirstOrDefaultAsync(cancellationToken);

        return new ReconciliationReportDto
        {
            BookBalance = bookBalance,
            UnclearedDeposits = unclearedDeposits,
            UnclearedDepositRows = unclearedDepositRows,
            UnclearedPayments = unclearedPayments,
            UnclearedPaymentRows = unclearedPaymentRows,
            ExpectedBankPosition = expectedBankPosition,
            StatementBalance = statementBalance,
            Difference = statementBalance.HasValue ? statementBalance.Value - expectedBankPosition : null
        };
    }

    /// <summary>The DEBIT statement line → a balanced PAYMENT voucher (bank-charges ledger dr, bank cr)
    /// using the company's configured bank-charges ledger, created and posted, then matched to the line
    /// directly.</summary>
    public async Task<RecordBankChargeResult> RecordBankChargeFromLineAsync(long lineId, long userId, CancellationToken cancellationToken = default)
    {
        // The row is read with FOR UPDATE, so it stays locked for the rest of the enclosing
        // database transaction while the voucher is built.
        var line = await _dbContext.BankStatementLines
            .FromSqlInterpolated($"SELECT * FROM tbl_fin_bank_statement_line WHERE id = {lineId} FOR UPDATE")
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new AccountingException("NOT_FOUND", "Statement line not found.");

        // Lines that are Suggested or Unlinked may still be turned into a charge. A Matched,
        // ManuallyMatched or Excluded line is refused.
        if (line.Status is not (BankStatementLineStatus.Unmatched or BankStatementLineStatus.Suggested or BankStatementLineStatus.Unlinked))
            throw new AccountingException("INVALID_STATE", "This line is already matched or excluded.");
        if (line.Debit <= 0)
            throw new AccountingException("INVALID_STATE", "Bank charges must come from a statement DEBIT line.");

        // FirstAsync throws if the line's company row does not exist. That happens before the
        // configured-ledger check is reached.
        var company = await _dbContext.Companies.FirstAsync(c => c.Id == line.CompanyId, cancellationToken);
        if (!company.BankChargesLedgerId.HasValue)
            throw new AccountingException("MISSING_LEDGER_CONFIG", "No Bank Charges ledger is configured for this company.");

        // The financial year is chosen whose start and end dates both include the transaction
        // date. If more than one covers it, the first row returned is used.
        var financialYearId = await _dbContext.FinancialYears
            .Where(fy => fy.CompanyId == line.CompanyId && fy.StartDate <= line.TxnDate && fy.EndDate >= line.TxnDate)
            .Select(fy => (long?)fy.Id)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new AccountingException("INVALID_FY", "No financial year covers this statement line's date.");

        // Both entries use the line's debit amount, so the voucher balances by construction. Each
        // falls back to "Bank charges" as its narration when the line has no description.
        var entries = new List<RenreRa.Application.DTOs.Accounting.VoucherEntryInput>
        {
            new() { LedgerId = company.BankChargesLedgerId.Value, EntryType = BalanceType.Debit,  Amount = line.Debit, Narration = line.Description ?? "Bank charges" },
            new() { LedgerId = line.BankLedgerId,                 EntryType = BalanceType.Credit, Amount = line.Debit, Narration = line.Description ?? "Bank charges" }
        };

        var createResult = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
        {
            CompanyId = line.CompanyId,
            FinancialYearId = financialYearId,
            VoucherTypeCode = "PAYMENT",
            VoucherDate = line.TxnDate,
            Narration = $"Bank charges — {line.Description}".Trim(),
            ReferenceNumber = line.Reference,
            Entries = entries
        }, userId, cancellationToken);

        // Creating and posting both have to succeed before the line is touched, so an exception
        // from either leaves the line's status unchanged.
        await _vouchers.PostVoucherAsync(createResult.Id, userId, cancellationToken);

        // The line goes straight to Matched, skipping Suggested. From then on the new voucher
        // counts as cleared in the reconciliation report.
        line.Status = BankStatementLineStatus.Matched;
        line.MatchedVoucherId = createResult.Id;
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new RecordBankChargeResult(createResult.Id);
    }

    public async Task<IReadOnlyList<ChequeRegisterRowDto>> ListChequesAsync(long companyId, string? direction = null, string? status = null, bool pdcOnly = false, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Cheques.Where(c => c.CompanyId == companyId);

        // The direction and status filters are parsed case-insensitively against their enum names,
        // and an unknown name throws. A null filter, or pdcOnly false, adds no condition.
        if (direction != null)
        {
            var parsedDirection = Enum.Parse<ChequeDirection>(direction, ignoreCase: true);
            query = query.Where(c => c.Direction == parsedDirection);
        }

        if (status != null)
        {
            var parsedStatus = Enum.Parse<ChequeStatus>(status, ignoreCase: true);
            query = query.Where(c => c.Status == parsedStatus);
        }

        if (pdcOnly)
            query = query.Where(c => c.IsPdc);

        // The 500-row cap is applied before the inner join to Ledgers. A cheque whose party ledger
        // id has no ledger row is dropped, so fewer than 500 rows can come back.
        return await query
            .OrderByDescending(c => c.ChequeDate)
            .ThenByDescending(c => c.Id)
            .Take(500)
            .Join(_dbContext.Ledgers, c => c.PartyLedgerId, l => l.Id, (c, l) => new ChequeRegisterRowDto(
                c.Id,
                c.Direction.ToString().ToLower(),
                c.ChequeNumber,
                c.ChequeDate,
                c.BankName,
                c.PartyLedgerId,
                l.Name,
                c.Amount,
                c.IsPdc,
                c.Status.ToString().ToLower(),
                c.SourceType,
                c.SourceId))
            .ToListAsync(cancellationToken);
    }
}
