/*
 * Matches one bank statement line to a voucher chosen by id.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class ManualMatchLineViewModel
{
    public long LineId { get; set; }
    public long BankLedgerId { get; set; }

    [Display(Name = "Voucher #")]
    public long VoucherId { get; set; }
}
