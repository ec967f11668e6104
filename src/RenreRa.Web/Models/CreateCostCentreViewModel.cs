/*
 * Form model for a new cost centre: a required name and an optional parent, left null when no
 * parent is chosen.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreateCostCentreViewModel
{
    [Required(ErrorMessage = "Enter a name.")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Parent (cost category)")]
    public long? ParentCostCentreId { get; set; }
}
