/*
 * Runs the database backup admin pages, and every action needs the backup.manage permission
 * policy. Read actions load the dashboard, backup lists, configuration or one backup from
 * IBackupService and render them. Each action that changes state is an antiforgery-checked POST
 * that calls the service, usually with the current user's id. It then puts a success or error
 * message in TempData and redirects, so results show on the next GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Backup;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Exceptions;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:backup.manage")]
public sealed class BackupController(IBackupService backup, ICurrentUser currentUser) : Controller
{
    private readonly IBackupService _backup = backup;
    private readonly ICurrentUser _currentUser = currentUser;

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // The three service calls run one after another, each awaited before the next starts.
        var dashboard = await _backup.GetDashboardAsync(cancellationToken);
        var backups = await _backup.ListBackupsAsync(cancellationToken);
        var restores = await _backup.ListRestoresAsync(cancellationToken);

        ViewBag.Backups = backups;
        ViewBag.Restores = restores;
        return View(dashboard);
    }

    [HttpGet]
    public async Task<IActionResult> Config(CancellationToken cancellationToken)
    {
        var config = await _backup.GetConfigAsync(cancellationToken);

        // Copies the stored configuration field by field into the form model; a field added to one
        // must be mapped here and in the POST action.
        var model = new BackupConfigViewModel
        {
            ScheduleFrequency = config.ScheduleFrequency,
            RetentionCount = config.RetentionCount,
            BackupDir = config.BackupDir,
            EncryptionEnabled = config.EncryptionEnabled,
            AlertStaleHours = config.AlertStaleHours
        };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Config(BackupConfigViewModel model, CancellationToken cancellationToken)
    {
        // An invalid form is shown again with the posted values and its errors, and nothing is
        // saved.
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // The current user's id goes with the change, next to the edited values.
        await _backup.UpdateConfigAsync(new UpdateBackupConfigRequest
        {
            ScheduleFrequency = model.ScheduleFrequency,
            RetentionCount = model.RetentionCount,
            BackupDir = model.BackupDir,
            EncryptionEnabled = model.EncryptionEnabled,
            AlertStaleHours = model.AlertStaleHours
        }, _currentUser.UserId, cancellationToken);

        TempData["Success"] = "Backup configuration saved.";
        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Run(CancellationToken cancellationToken)
    {
        try
        {
            // This action always asks for a full-database backup marked as a manual trigger.
            var result = await _backup.RunBackupAsync(BackupType.FullDatabase, BackupTriggerType.Manual, _currentUser.UserId, cancellationToken);
            // Size is divided by 1024 and rounded to whole KB; for example, 1,536,000 becomes
            // "1500 KB".
            TempData["Success"] = $"Backup #{result.Id} completed ({result.Size / 1024d:F0} KB).";
        }
        catch (Exception ex)
        {
            // Any exception is caught here, so a failed backup shows as a message on the Index
            // page instead of an error page.
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Validate(long id, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _backup.ValidateBackupAsync(id, _currentUser.UserId, cancellationToken);
            TempData["Success"] = $"Validated backup #{id} — restore test succeeded in {result.DurationMs}ms.";
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Only AccountingException is turned into a message; any other exception from the
            // delete is not caught here.
            await _backup.DeleteBackupAsync(id, cancellationToken);
            TempData["Success"] = $"Deleted backup #{id}.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction("Index");
    }

    [HttpGet]
    public async Task<IActionResult> Restore(long id, CancellationToken cancellationToken)
    {
        var backup = await _backup.GetBackupAsync(id, cancellationToken);
        // An unknown id goes back to Index with a message instead of showing an empty confirmation
        // page.
        if (backup is null)
        {
            TempData["Error"] = "Backup not found.";
            return RedirectToAction("Index");
        }

        ViewBag.DatabaseName = _backup.GetDatabaseName();
        return View(new RestoreBackupViewModel { BackupId = backup.Id, Backup = backup });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Restore(RestoreBackupViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The confirmation text goes to the service just as the user typed it; the result
            // reports the id of the safety backup taken before the restore.
            var result = await _backup.RestoreLiveAsync(model.BackupId, _currentUser.UserId, model.ConfirmationText, cancellationToken);
            TempData["Success"] = $"Live restore complete in {result.DurationMs}ms (safety backup #{result.SafetyBackupId} taken first).";
            return RedirectToAction("Index");
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
            // On a handled failure the user returns to the confirmation page for the same backup,
            // which reloads that backup's details.
            return RedirectToAction("Restore", new { id = model.BackupId });
        }
    }
}
