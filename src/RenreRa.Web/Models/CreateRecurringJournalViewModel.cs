/*
 * Form models for a recurring journal template: schedule settings on the outer class and a list of
 * debit or credit rows, each with an optional ledger, a side and an amount.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>
/// One debit-or-credit line of the template.
/// </summary>
public sealed class RecurringJournalEntryRowViewModel
{
    [Display(Name = "Ledger")]
    public long? LedgerId { get; set; }

    [Display(Name = "Type")]
    public BalanceType EntryType { get; set; }

    public decimal? Amount { get; set; }
}

public sealed class CreateRecurringJournalViewModel
{
    [Required(ErrorMessage = "Enter a name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Monthly, so the form opens with that frequency selected.
    /// </summary>
    [Required]
    public RecurringJournalFrequency Frequency { get; set; } = RecurringJournalFrequency.Monthly;

    [Required(ErrorMessage = "Enter the start date.")]
    [Display(Name = "Start date")]
    [DataType(DataType.Date)]
    public DateOnly StartDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Optional; null when the field is left blank.
    /// </summary>
    [Display(Name = "End date")]
    [DataType(DataType.Date)]
    public DateOnly? EndDate { get; set; }

    public string? Narration { get; set; }

    /// <summary>
    /// False by default, so occurrences are auto-posted only when the box is ticked.
    /// </summary>
    [Display(Name = "Auto-post each occurrence")]
    public bool AutoPost { get; set; }

    /// <summary>
    /// Starts empty rather than null when no entry rows are posted.
    /// </summary>
    public List<RecurringJournalEntryRowViewModel> Entries { get; set; } = new();
}
