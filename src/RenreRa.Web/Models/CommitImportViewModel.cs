/*
 * Carries the statement CSV text, its column mapping and the target bank ledger to commit an
 * import. It can also save the mapping under a name.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CommitImportViewModel
{
    public long BankLedgerId { get; set; }
    public string CsvText { get; set; } = string.Empty;
    public BankColumnMappingViewModel Mapping { get; set; } = new();

    [Display(Name = "Save this mapping")]
    public bool SaveMapping { get; set; }

    [Display(Name = "Mapping name")]
    public string? MappingName { get; set; }
}
