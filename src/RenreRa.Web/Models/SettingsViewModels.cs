/*
 * Binding models for the settings screens that create branches, payment terms, GST rates, units,
 * item categories, brands and godowns. Names are required throughout. Codes are required for
 * branches and godowns but optional for brands.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class CreateBranchViewModel
{
    [Required(ErrorMessage = "Enter the branch name.")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a branch code.")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// A plain bool, so an unticked box leaves it false.
    /// </summary>
    [Display(Name = "Default branch")]
    public bool IsDefault { get; set; }
}

public sealed class CreatePaymentTermViewModel
{
    [Required(ErrorMessage = "Enter the payment term name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A short, so it holds at most 32767 days.
    /// </summary>
    [Required(ErrorMessage = "Enter the number of days.")]
    public short Days { get; set; }
}

public sealed class CreateGstRateViewModel
{
    [Required(ErrorMessage = "Enter the GST rate name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// One combined figure covering CGST and SGST together, for example 18 for an 18% slab, rather
    /// than the two halves.
    /// </summary>
    [Display(Name = "Rate % (combined CGST+SGST)")]
    public decimal Rate { get; set; }

    [Display(Name = "Cess %")]
    public decimal CessRate { get; set; }

    [Display(Name = "Tax category")]
    public TaxCategory TaxCategory { get; set; }

    /// <summary>
    /// Nullable, and DataType.Date makes the editor render a date-only input.
    /// </summary>
    [Display(Name = "Effective from")]
    [DataType(DataType.Date)]
    public DateOnly? EffectiveFrom { get; set; }
}

public sealed class CreateUnitViewModel
{
    [Required(ErrorMessage = "Enter the unit name.")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the short name, e.g. PCS.")]
    [Display(Name = "Short name")]
    public string ShortName { get; set; } = string.Empty;

    /// <summary>
    /// A byte, so the value lies between 0 and 255.
    /// </summary>
    [Display(Name = "Decimal places")]
    public byte DecimalPlaces { get; set; }
}

public sealed class CreateItemCategoryViewModel
{
    [Required(ErrorMessage = "Enter the category name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Null when no parent category is chosen.
    /// </summary>
    [Display(Name = "Parent category")]
    public long? ParentCategoryId { get; set; }
}

public sealed class CreateBrandViewModel
{
    [Required(ErrorMessage = "Enter the brand name.")]
    public string Name { get; set; } = string.Empty;

    public string? Code { get; set; }

    public string? Description { get; set; }
}

public sealed class CreateGodownViewModel
{
    [Required(ErrorMessage = "Enter the godown name.")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a godown code.")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Null when no branch is picked; the default flag below is set independently of it.
    /// </summary>
    [Display(Name = "Branch")]
    public long? BranchId { get; set; }

    [Display(Name = "Default godown")]
    public bool IsDefault { get; set; }
}
