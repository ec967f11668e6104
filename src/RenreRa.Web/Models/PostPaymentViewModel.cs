/*
 * Form for posting a payment by id, with an optional TDS section to deduct.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class PostPaymentViewModel
{
    public long Id { get; set; }

    [Display(Name = "Deduct TDS")]
    public long? TdsSectionId { get; set; }
}
