/*
 * Form model for the backup settings page. Data annotations supply the labels and validation, and
 * the initializers give the starting values for a new form. Only the directory is required; the
 * counts must be positive.
 */
using System.ComponentModel.DataAnnotations;
using RenreRa.Domain.Enums;

namespace RenreRa.Web.Models;

public sealed class BackupConfigViewModel
{
    [Required(ErrorMessage = "Enter the backup directory.")]
    [Display(Name = "Backup directory")]
    public string BackupDir { get; set; } = string.Empty;

    [Display(Name = "Schedule frequency")]
    public BackupScheduleFrequency ScheduleFrequency { get; set; }

    /// <summary>
    /// Zero and negatives fail validation, so at least one backup is always kept; a new form starts
    /// at 7.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Enter how many backups to keep.")]
    [Display(Name = "Retention count (backups kept)")]
    public int RetentionCount { get; set; } = 7;

    [Display(Name = "Encrypt backups (AES-256-GCM)")]
    public bool EncryptionEnabled { get; set; }

    /// <summary>
    /// Must be at least 1 hour; a new form starts at 48.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Enter an alert threshold in hours.")]
    [Display(Name = "Alert if last backup older than (hours)")]
    public int AlertStaleHours { get; set; } = 48;
}
