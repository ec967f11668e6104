/*
 * Form for a new company. Only the name is required; the legal name, tax ids and address parts are
 * optional free text with no format checks.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

public sealed class CreateCompanyViewModel
{
    [Required(ErrorMessage = "Enter the company name.")]
    [Display(Name = "Company name")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Legal name")]
    public string? LegalName { get; set; }

    [Display(Name = "GSTIN")]
    public string? Gstin { get; set; }

    [Display(Name = "PAN")]
    public string? Pan { get; set; }

    public string? State { get; set; }

    [Display(Name = "State code")]
    public string? StateCode { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public string? Pincode { get; set; }
}
