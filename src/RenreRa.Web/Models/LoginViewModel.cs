using System.ComponentModel.DataAnnotations;

namespace RenreRa.Web.Models;

/// <summary>
/// The sign-in form. <see cref="ReturnUrl"/> carries the page the user
/// was trying to reach.
/// </summary>
public sealed class LoginViewModel
{
    /// <summary>
    /// One field accepts either a username or an email.
    /// </summary>
    [Required(ErrorMessage = "Enter your username or email.")]
    [Display(Name = "Username or email")]
    public string Identifier { get; set; } = string.Empty;

    [Required(ErrorMessage = "Enter your password.")]
    [DataType(DataType.Password)]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Comes back from the client, so it should not be followed without a local-URL check.
    /// </summary>
    public string? ReturnUrl { get; set; }
}
