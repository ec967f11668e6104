/*
 * Form for a new account group. The parent group and nature are optional, and AffectsPl starts
 * false.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class CreateAccountGroupViewModel
{
    [Required(ErrorMessage = "Enter the group name.")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Parent group")]
    public long? ParentGroupId { get; set; }

    public AccountNature? Nature { get; set; }

    [Display(Name = "Affects Profit &amp; Loss")]
    public bool AffectsPl { get; set; }
}
