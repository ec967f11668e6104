/*
 * Names of the CSV columns holding each bank statement field. Each starts at a common header name,
 * except the value date.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class BankColumnMappingViewModel
{
    [Display(Name = "Date column")]
    public string DateCol { get; set; } = "Date";

    /// <summary>
    /// The one column with no default name; it stays null unless the user enters one.
    /// </summary>
    [Display(Name = "Value date column")]
    public string? ValueDateCol { get; set; }

    [Display(Name = "Description column")]
    public string DescriptionCol { get; set; } = "Description";

    [Display(Name = "Reference column")]
    public string ReferenceCol { get; set; } = "Reference";

    [Display(Name = "Debit column")]
    public string DebitCol { get; set; } = "Debit";

    [Display(Name = "Credit column")]
    public string CreditCol { get; set; } = "Credit";

    [Display(Name = "Balance column")]
    public string BalanceCol { get; set; } = "Balance";
}
