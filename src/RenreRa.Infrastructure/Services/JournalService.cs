/*
 * Keeps recurring journal templates, storing their entries as JSON, and turns each due occurrence
 * into a JOURNAL voucher through the voucher service. Creation checks the entries and ledgers and
 * sets NextRunDate to StartDate. Generation reads that date, creates the voucher and posts it when
 * AutoPost is set, records a run, and moves NextRunDate on, all within one transaction. Reading a
 * journal back deserialises the same JSON and adds ledger names and past runs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Entities;
using RenreRa.Domain.Enums;
using RenreRa.Infrastructure.Persistence;

namespace RenreRa.Infrastructure.Services;

/// <summary>Recurring journal templates; each generated occurrence is an ordinary JOURNAL voucher.</summary>
public sealed class JournalService : IJournalService
{
    private readonly FinanceDbContext _db;
    private readonly IVoucherService _vouchers;
    private readonly IAuditService _audit;

    public JournalService(FinanceDbContext dbContext, IVoucherService vouchers, IAuditService audit)
    {
        _db = dbContext;
        _vouchers = vouchers;
        _audit = audit;
    }

    public async Task<IReadOnlyList<RecurringJournalListItem>> ListRecurringJournalsAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default)
    {
        var journals = await _db.RecurringJournals
            .Where(j => j.CompanyId == companyId && j.FinancialYearId == financialYearId)
            .OrderBy(j => j.Name)
            .ToListAsync(cancellationToken);
        return journals.Select(ToListItem).ToList();
    }

    public async Task<long> CreateRecurringJournalAsync(CreateRecurringJournalRequest request, long userId, CancellationToken cancellationToken = default)
    {
        // The same checks the voucher service makes, so a template that saves can always be generated.
        VoucherService.ValidateEntries(request.TemplateEntries
            .Select(e => new VoucherEntryInput { LedgerId = e.LedgerId, EntryType = e.EntryType, Amount = e.Amount }).ToList());
        // Distinct ids are counted against the active ledgers of the request's company, so a
        // ledger repeated in the template counts once. Any id that is missing, inactive or another
        // company's makes the two counts differ.
        var ledgerIds = request.TemplateEntries.Select(e => e.LedgerId).Distinct().ToList();
        var activeLedgers = await _db.Ledgers.CountAsync(l => l.CompanyId == request.CompanyId && l.IsActive && ledgerIds.Contains(l.Id), cancellationToken);
        if (activeLedgers != ledgerIds.Count)
            throw new AccountingException("INVALID_LEDGER", "Every template entry needs an active ledger of this company.");

        var journal = new RecurringJournal
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            Name = request.Name,
            Frequency = request.Frequency,
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            NextRunDate = request.StartDate,
            TemplateEntriesJson = JsonSerializer.Serialize(request.TemplateEntries),
            AutoPost = request.AutoPost,
            IsActive = true,
            Narration = request.Narration,
            CreatedBy = userId,
            CreatedAt = DateTime.UtcNow,
        };
        _db.RecurringJournals.Add(journal);
        // Saved before the audit call so that journal.Id holds the generated key.
        await _db.SaveChangesAsync(cancellationToken);

        await _audit.LogAsync(userId, "create", "recurring_journal", journal.Id, null,
            new { request.Name, request.Frequency, request.StartDate }, null, null, null, request.CompanyId, cancellationToken);
        return journal.Id;
    }

    public async Task<RecurringJournalDetail?> GetRecurringJournalWithRunsAsync(long id, CancellationToken cancellationToken = default)
    {
        var journal = await _db.RecurringJournals.FirstOrDefaultAsync(j => j.Id == id, cancellationToken);
        if (journal is null) return null;

        // Ledger names are looked up without a company filter. An id with no ledger row shows as
        // "Ledger #id".
        var entries = ReadEntries(journal);
        var ledgerIds = entries.Select(e => e.LedgerId).Distinct().ToList();
        var names = await _db.Ledgers.Where(l => ledgerIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);
        // Newest runs come first, and Id breaks ties between runs on the same date.
        var runs = await _db.RecurringJournalRuns
            .Where(r => r.RecurringJournalId == id)
            .OrderByDescending(r => r.RunDate).ThenByDescending(r => r.Id)
            .Select(r => new RecurringJournalRunItem(r.Id, r.RunDate, r.VoucherId))
            .ToListAsync(cancellationToken);

        return new RecurringJournalDetail(ToListItem(journal), journal.Narration,
            entries.Select(e => new RecurringJournalEntryItem(e.LedgerId, names.GetValueOrDefault(e.LedgerId, $"Ledger #{e.LedgerId}"), e.EntryType, e.Amount)).ToList(),
            runs);
    }

    public async Task<GenerateOccurrenceResult> GenerateNextOccurrenceAsync(long id, long userId, CancellationToken cancellationToken = default)
    {
        // If the caller already has a transaction open, this method joins it and leaves commit and
        // rollback to that caller. Otherwise it opens its own, so the voucher, the run row and the
        // schedule change are kept or dropped together.
        var ownsTransaction = _db.Database.CurrentTransaction is null;
        var transaction = ownsTransaction ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var journal = await _db.RecurringJournals.FirstOrDefaultAsync(j => j.Id == id, cancellationToken)
                ?? throw new AccountingException("NOT_FOUND", "Recurring journal not found.");
            if (!journal.IsActive)
                throw new AccountingException("INVALID_STATE", "This recurring journal is inactive.");
            // EndDate is inclusive: a NextRunDate equal to it still generates.
            if (journal.EndDate.HasValue && journal.NextRunDate > journal.EndDate.Value)
                throw new AccountingException("INVALID_STATE", $"This recurring journal ended on {journal.EndDate.Value:dd-MMM-yyyy}.");

            var runDate = journal.NextRunDate;
            var voucher = await _vouchers.CreateVoucherAsync(new CreateVoucherRequest
            {
                CompanyId = journal.CompanyId,
                FinancialYearId = journal.FinancialYearId,
                VoucherTypeCode = "JOURNAL",
                VoucherDate = runDate,
                Narration = journal.Narration ?? journal.Name,
                ReferenceNumber = journal.Name,
                Entries = ReadEntries(journal)
                    .Select(e => new VoucherEntryInput { LedgerId = e.LedgerId, EntryType = e.EntryType, Amount = e.Amount, Narration = journal.Narration }).ToList(),
            }, userId, cancellationToken);
            // Posting runs inside the same transaction. When this method owns it, a posting
            // failure also drops the new voucher.
            if (journal.AutoPost)
                await _vouchers.PostVoucherAsync(voucher.Id, userId, cancellationToken);

            _db.RecurringJournalRuns.Add(new RecurringJournalRun
            {
                RecurringJournalId = journal.Id,
                RunDate = runDate,
                VoucherId = voucher.Id,
                CreatedAt = DateTime.UtcNow,
            });
            // CountAsync sees only saved rows, and the run just added is not saved yet, hence the
            // +1. Example: with two saved runs this gives 3, so NextRunDate becomes
            // StartDate.AddMonths(3).
            var runs = await _db.RecurringJournalRuns.CountAsync(r => r.RecurringJournalId == journal.Id, cancellationToken) + 1;
            journal.LastGeneratedDate = runDate;
            // Counted from StartDate, so a schedule starting on the 31st returns to month ends after February.
            journal.NextRunDate = journal.Frequency switch
            {
                RecurringJournalFrequency.Monthly => journal.StartDate.AddMonths(runs),
                _ => throw new AccountingException("INVALID_FREQUENCY", $"Unsupported frequency {journal.Frequency}."),
            };
            // A frequency other than Monthly has already thrown above, after the voucher was
            // created. That exception reaches the catch, which rolls back an owned transaction.
            await _db.SaveChangesAsync(cancellationToken);

            await _audit.LogAsync(userId, "generate", "recurring_journal", journal.Id, null,
                new { runDate, voucherId = voucher.Id, posted = journal.AutoPost }, null, null, null, journal.CompanyId, cancellationToken);

            if (ownsTransaction) await transaction!.CommitAsync(cancellationToken);
            return new GenerateOccurrenceResult(runDate, voucher.Id, journal.AutoPost);
        }
        catch
        {
            // Only an owned transaction is rolled back; a joined one is left to its owner. The
            // exception is rethrown unchanged.
            if (ownsTransaction) await transaction!.RollbackAsync(cancellationToken);
            throw;
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// JSON that deserialises to null yields an empty list rather than null.
    /// </summary>
    private static List<JournalEntryInput> ReadEntries(RecurringJournal journal) =>
        JsonSerializer.Deserialize<List<JournalEntryInput>>(journal.TemplateEntriesJson) ?? [];

    private static RecurringJournalListItem ToListItem(RecurringJournal j) =>
        new(j.Id, j.Name, j.Frequency, j.StartDate, j.EndDate, j.NextRunDate, j.LastGeneratedDate, j.AutoPost, j.IsActive);
}
