/*
 * Binding models for creating and cancelling vouchers, plus filters for the ledger statement and
 * party outstanding reports. A voucher form posts a header and a list of entry rows. Each row
 * names a ledger, a debit or credit side and an amount.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

/// <summary>One leg of the create-voucher form.</summary>
public sealed class VoucherEntryRowViewModel
{
    [Display(Name = "Ledger")]
    public long? LedgerId { get; set; }

    [Display(Name = "Dr/Cr")]
    public BalanceType EntryType { get; set; }

    public decimal? Amount { get; set; }

    public string? Narration { get; set; }

    [Display(Name = "Cost centre")]
    public long? CostCentreId { get; set; }
}

/// <summary>Binding model for the create-voucher form.</summary>
public sealed class CreateVoucherViewModel
{
    /// <summary>
    /// Defaults to JOURNAL, so a new form opens on a journal voucher.
    /// </summary>
    [Required(ErrorMessage = "Choose a voucher type.")]
    [Display(Name = "Voucher type")]
    public string VoucherTypeCode { get; set; } = "JOURNAL";

    [Required(ErrorMessage = "Enter the voucher date.")]
    [Display(Name = "Voucher date")]
    [DataType(DataType.Date)]
    public DateOnly VoucherDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);

    public string? Narration { get; set; }

    [Display(Name = "Reference number")]
    public string? ReferenceNumber { get; set; }

    [Display(Name = "Post immediately")]
    public bool PostImmediately { get; set; }

    /// <summary>
    /// Starts empty rather than null, so code iterating the rows needs no null check when none are
    /// posted.
    /// </summary>
    public List<VoucherEntryRowViewModel> Entries { get; set; } = new();
}

/// <summary>Binding model for the voucher cancel form.</summary>
public sealed class CancelVoucherViewModel
{
    public long Id { get; set; }

    public string? Reason { get; set; }
}

/// <summary>Filter for the ledger statement report.</summary>
public sealed class LedgerReportFilterViewModel
{
    /// <summary>
    /// Nullable, so an unselected ledger stays null and Required reports this message instead of
    /// passing a zero id.
    /// </summary>
    [Required(ErrorMessage = "Choose a ledger.")]
    [Display(Name = "Ledger")]
    public long? LedgerId { get; set; }

    [Display(Name = "From date")]
    [DataType(DataType.Date)]
    public DateOnly? FromDate { get; set; }

    [Display(Name = "To date")]
    [DataType(DataType.Date)]
    public DateOnly? ToDate { get; set; }
}

/// <summary>Filter + view state for the outstanding report.</summary>
public sealed class PartyOutstandingFilterViewModel
{
    /// <summary>
    /// Defaults to customers and today's local date when the model is created.
    /// </summary>
    [Display(Name = "Party type")]
    public LedgerType LedgerType { get; set; } = LedgerType.Customer;

    [Display(Name = "As of date")]
    [DataType(DataType.Date)]
    public DateOnly AsOfDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
}
