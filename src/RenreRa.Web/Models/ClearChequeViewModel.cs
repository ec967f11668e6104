/*
 * Form data for clearing a cheque, naming the ledger it is deposited into.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class ClearChequeViewModel
{
    public long Id { get; set; }
    public long ChequeId { get; set; }

    [Display(Name = "Deposit into")]
    public long ClearLedgerId { get; set; }
}
