/*
 * Lets administrators view and change the application's license through the license service; the
 * class-level policy requires the license.manage permission for every action. Index loads the
 * current status and renders it. Each POST action makes one service call, passing the signed-in
 * user's id where the call takes one. It then stores a success or error message in TempData and
 * redirects back to Index. Only AccountingException is turned into a message; any other exception
 * propagates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Licensing;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:license.manage")]
public sealed class LicenseController : Controller
{
    private readonly ILicenseService _license;
    private readonly ICurrentUser _currentUser;

    public LicenseController(ILicenseService license, ICurrentUser currentUser)
    {
        _license = license;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // The status object returned by the service is the view model as-is.
        var status = await _license.GetLicenseStatusAsync(cancellationToken);
        return View(status);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Activate(ActivateLicenseViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The key is passed through as bound from the form; any check on its format is left to
            // the service.
            await _license.ActivateLicenseAsync(model.LicenseKey, _currentUser.UserId, cancellationToken);
            // TempData survives the redirect below, so the Index view can show this message once.
            TempData["Success"] = "License activated.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CheckNow(CancellationToken cancellationToken)
    {
        try
        {
            // force: true is passed because this is an explicit request from the page; what the
            // flag changes is decided by the service.
            await _license.CheckInWithServerAsync(force: true, cancellationToken);
            TempData["Success"] = "Checked in with the WelterenPro License Server.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Suspend(string reason, CancellationToken cancellationToken)
    {
        try
        {
            // When no reason is bound, a default text is recorded so the service never receives
            // null.
            await _license.SuspendLicenseAsync(reason ?? "Suspended by administrator.", _currentUser.UserId, cancellationToken);
            TempData["Success"] = "License suspended.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Revoke(string reason, CancellationToken cancellationToken)
    {
        try
        {
            await _license.RevokeLicenseAsync(reason ?? "Revoked by administrator.", _currentUser.UserId, cancellationToken);
            TempData["Success"] = "License revoked.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Reinstate(CancellationToken cancellationToken)
    {
        try
        {
            // Reinstate takes no reason, unlike Suspend and Revoke.
            await _license.ReinstateLicenseAsync(_currentUser.UserId, cancellationToken);
            TempData["Success"] = "License reinstated.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Index));
    }
}
