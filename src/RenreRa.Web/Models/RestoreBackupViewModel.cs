using System.ComponentModel.DataAnnotations;
using RenreRa.Application.DTOs.Backup;

namespace RenreRa.Web.Models;

/// <summary>
/// The separate, dedicated Restore form - distinct from <see cref="BackupConfigViewModel"/> so an
/// accidental click can never restore. <see cref="ConfirmationText"/> must be typed by the user.
/// </summary>
public sealed class RestoreBackupViewModel
{
    /// <summary>
    /// Posted back by the form, while Backup carries the details shown for confirmation.
    /// </summary>
    public long BackupId { get; set; }

    public required BackupRunDto Backup { get; init; }

    /// <summary>
    /// Required only rejects an empty entry; matching the phrase is not checked here.
    /// </summary>
    [Required(ErrorMessage = "Type the confirmation phrase exactly.")]
    [Display(Name = "Confirmation phrase")]
    public string ConfirmationText { get; set; } = string.Empty;
}
