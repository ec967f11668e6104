/*
 * Form for a new payment mode, with a flag for whether it needs cheque details.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreatePaymentModeViewModel
{
    [Required(ErrorMessage = "Enter a name.")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Requires cheque details")]
    public bool RequiresChequeDetails { get; set; }
}
