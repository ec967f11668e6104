/*
 * Identifies one bank statement line and its bank ledger in a form post.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class BankLineActionViewModel
{
    public long LineId { get; set; }
    public long BankLedgerId { get; set; }
}
