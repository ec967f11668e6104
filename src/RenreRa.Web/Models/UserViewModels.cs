/*
 * Form models for changing one's own password, creating and editing users, and resetting a user's
 * password. Data annotations validate them during model binding and supply field labels.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class ChangePasswordViewModel
{
    [Required(ErrorMessage = "Enter your current password.")]
    [DataType(DataType.Password)]
    [Display(Name = "Current password")]
    public string CurrentPassword { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a new password.")]
    [DataType(DataType.Password)]
    [Display(Name = "New password")]
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class CreateUserViewModel
{
    [Required(ErrorMessage = "Enter a username.")]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter an email.")]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the full name.")]
    [Display(Name = "Full name")]
    public string FullName { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a password.")]
    [DataType(DataType.Password)]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// RoleId carries no validation attribute, and an absent value binds as 0.
    /// </summary>
    [Display(Name = "Role")]
    public long RoleId { get; set; }

    /// <summary>
    /// New users default to Active unless the form posts another status.
    /// </summary>
    public UserStatus Status { get; set; } = UserStatus.Active;
}

public sealed class EditUserViewModel
{
    /// <summary>
    /// Id has no validation and is taken from the posted form or route.
    /// </summary>
    public long Id { get; set; }

    [Required(ErrorMessage = "Enter a username.")]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter an email.")]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter the full name.")]
    [Display(Name = "Full name")]
    public string FullName { get; set; } = string.Empty;

    [Display(Name = "Role")]
    public long RoleId { get; set; }

    /// <summary>
    /// With no initializer, Status starts at the enum's zero value until it is bound.
    /// </summary>
    public UserStatus Status { get; set; }
}

public sealed class ResetPasswordViewModel
{
    public long Id { get; set; }

    /// <summary>
    /// Username has no validation attributes.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter a new password.")]
    [DataType(DataType.Password)]
    [Display(Name = "New password")]
    public string NewPassword { get; set; } = string.Empty;
}
