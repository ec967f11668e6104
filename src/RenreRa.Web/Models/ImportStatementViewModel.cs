/*
 * Form for importing a bank statement: the target ledger, pasted CSV text and its column mapping.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class ImportStatementViewModel
{
    [Display(Name = "Bank ledger")]
    public long? BankLedgerId { get; set; }

    [Display(Name = "CSV text")]
    public string? CsvText { get; set; }

    public BankColumnMappingViewModel Mapping { get; set; } = new();
}
