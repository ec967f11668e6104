/*
 * Form model for pasting a license key; an empty or whitespace-only key fails the Required check
 * and shows its message.
 */
using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// Activating a license key.
/// </summary>
public sealed class ActivateLicenseViewModel
{
    [Required(ErrorMessage = "Paste the license key.")]
    [Display(Name = "License key")]
    public string LicenseKey { get; set; } = string.Empty;
}
