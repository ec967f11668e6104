/*
 * Handles cookie sign-in, sign-out and self-service password change. POST Login passes the
 * credentials and client IP to the authentication service, then builds a cookie principal holding
 * the user id, full name and the returned security stamp. Logout reports the sign-out through the
 * same service before clearing the cookie, and a successful ChangePassword also clears the cookie.
 * Failures of known exception types are caught and shown as model-level errors on the same view.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using IAuthenticationService = RenreRa.Application.Interfaces.IAuthenticationService;

namespace RenreRa.Web.Controllers;

public sealed class AccountController : Controller
{
    private readonly IAuthenticationService _authService;
    private readonly IUserManagementService _userManagement;
    private readonly ICurrentUser _currentUser;

    public AccountController(
        IAuthenticationService authService,
        IUserManagementService userManagement,
        ICurrentUser currentUser)
    {
        _authService = authService;
        _userManagement = userManagement;
        _currentUser = currentUser;
    }

    [HttpGet]
    [AllowAnonymous]
    public IActionResult Login(string? returnUrl = null)
    {
        if (User.Identity?.IsAuthenticated == true)
        {
            return RedirectToAction(nameof(HomeController.Index), "Home");
        }

        return View(new LoginViewModel { ReturnUrl = returnUrl });
    }

    [HttpPost]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        try
        {
            // RemoteIpAddress can be null; null is then passed to the service as the ip.
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
            var result = await _authService.LoginAsync(
                model.Identifier,
                model.Password,
                ip,
                cancellationToken);

            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, result.User.Id.ToString()),
                new(ClaimTypes.Name, result.User.FullName),
                // Embedded so the cookie can be revoked implicitly when the
                // stored SecurityStamp is rotated.
                new("security_stamp", result.SecurityStamp),
            };

            // The identity needs a non-empty authentication type, or IsAuthenticated reports
            // false; "Cookies" also matches the scheme used by SignInAsync and SignOutAsync.
            var identity = new ClaimsIdentity(claims, "Cookies");
            await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(identity));

            // Url.IsLocalUrl refuses absolute URLs to other hosts, so such a returnUrl falls back
            // to Home.
            if (!string.IsNullOrEmpty(model.ReturnUrl) && Url.IsLocalUrl(model.ReturnUrl))
            {
                return Redirect(model.ReturnUrl);
            }

            return RedirectToAction(nameof(HomeController.Index), "Home");
        }
        catch (InvalidCredentialsException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            return View(model);
        }
        catch (AccountInactiveException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            return View(model);
        }
        catch (AccountLockedException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            return View(model);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout(CancellationToken cancellationToken)
    {
        // An anonymous caller skips the service call, but the cookie is still cleared; long.Parse
        // expects the numeric id that Login wrote into this claim.
        var rawId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (rawId is not null)
        {
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
            await _authService.LogoutAsync(long.Parse(rawId), ip, cancellationToken);
        }

        await HttpContext.SignOutAsync("Cookies");
        return RedirectToAction(nameof(Login));
    }

    [HttpGet]
    public IActionResult ChangePassword()
    {
        return View(new ChangePasswordViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ChangePassword(ChangePasswordViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        try
        {
            // UserId!.Value throws InvalidOperationException if no current user was populated for
            // this request.
            await _userManagement.ChangeOwnPasswordAsync(
                _currentUser.UserId!.Value,
                model.CurrentPassword,
                model.NewPassword,
                cancellationToken);
        }
        catch (ValidationFailedException ex)
        {
            // Keys are discarded and every message becomes a model-level error; an empty Errors
            // collection falls back to the exception message, so the form never re-renders without
            // a reason.
            foreach (var (_, v) in ex.Errors)
            {
                ModelState.AddModelError(string.Empty, v);
            }

            if (ex.Errors.Count == 0)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }

            return View(model);
        }

        // Success clears the cookie, so the user has to sign in again with the new password.
        await HttpContext.SignOutAsync("Cookies");
        return RedirectToAction(nameof(Login));
    }
}
