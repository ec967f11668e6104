using RenreRa.Application.DTOs.Accounting;
using RenreRa.Domain.Enums;

namespace RenreRa.Application.Interfaces;

/// <summary>Recurring journal templates and their generated occurrences.</summary>
public interface IJournalService
{
    Task<IReadOnlyList<RecurringJournalListItem>> ListRecurringJournalsAsync(long companyId, long financialYearId, CancellationToken cancellationToken = default);
    /// <summary>Returns the new template's id; throws AccountingException on invalid input.</summary>
    Task<long> CreateRecurringJournalAsync(CreateRecurringJournalRequest request, long userId, CancellationToken cancellationToken = default);
    Task<RecurringJournalDetail?> GetRecurringJournalWithRunsAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>Creates the journal for the next run date (posted when AutoPost) and advances the schedule.</summary>
    Task<GenerateOccurrenceResult> GenerateNextOccurrenceAsync(long id, long userId, CancellationToken cancellationToken = default);
}

public sealed record RecurringJournalListItem(long Id, string Name, RecurringJournalFrequency Frequency, DateOnly StartDate, DateOnly? EndDate,
    DateOnly NextRunDate, DateOnly? LastGeneratedDate, bool AutoPost, bool IsActive);

public sealed record RecurringJournalRunItem(long Id, DateOnly RunDate, long? VoucherId);

public sealed record RecurringJournalEntryItem(long LedgerId, string LedgerName, BalanceType EntryType, decimal Amount);

public sealed record RecurringJournalDetail(RecurringJournalListItem Journal, string? Narration, IReadOnlyList<RecurringJournalEntryItem> Entries,
    IReadOnlyList<RecurringJournalRunItem> Runs);

public sealed record GenerateOccurrenceResult(DateOnly RunDate, long VoucherId, bool Posted);
