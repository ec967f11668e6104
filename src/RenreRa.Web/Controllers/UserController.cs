/*
 * Provides user administration behind the user.manage permission: listing, creating, editing,
 * deleting and resetting passwords. Each POST passes the current user's id to
 * IUserManagementService as the actor and, on success, redirects to Index with a TempData message.
 * A ValidationFailedException is turned into field errors by AddModelErrors and the form is shown
 * again. A NotFoundException becomes a 404. The create and edit forms read roles from
 * ViewBag.Roles, so PopulateRolesAsync runs before every render of those views.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;

namespace RenreRa.Web.Controllers;

/// <summary>User administration — list, create, edit, delete, reset password.</summary>
[Authorize(Policy = "permission:user.manage")]
public sealed class UserController : Controller
{
    private readonly IUserManagementService _users;
    private readonly IRoleManagementService _roles;
    private readonly ICurrentUser _currentUser;

    public UserController(IUserManagementService users, IRoleManagementService roles, ICurrentUser currentUser)
    {
        _users = users;
        _roles = roles;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Unlike the TDS and unit pages, users are listed with no CompanyContext check.
        var users = await _users.ListAsync(cancellationToken);
        return View(users);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        // Every path that renders Create or Edit calls this first, because the form reads
        // ViewBag.Roles.
        await PopulateRolesAsync(cancellationToken);
        return View(new CreateUserViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateUserViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            await PopulateRolesAsync(cancellationToken);
            return View(model);
        }

        try
        {
            // The status enum is sent as its name string, and the Edit GET parses it back
            // case-insensitively.
            await _users.CreateAsync(new CreateUserRequest
            {
                Username = model.Username,
                Email = model.Email,
                FullName = model.FullName,
                Password = model.Password,
                RoleId = model.RoleId,
                Status = model.Status.ToString()
            }, actorId: _currentUser.UserId, cancellationToken);
        }
        catch (ValidationFailedException ex)
        {
            AddModelErrors(ex);
            await PopulateRolesAsync(cancellationToken);
            return View(model);
        }

        TempData["Success"] = $"User \"{model.Username}\" created.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(long id, CancellationToken cancellationToken)
    {
        UserDto user;
        try
        {
            user = await _users.FindAsync(id, cancellationToken);
        }
        catch (NotFoundException)
        {
            return NotFound();
        }

        await PopulateRolesAsync(cancellationToken);
        // Status is parsed from the DTO's string. A value matching no UserStatus name throws here
        // rather than returning 404. The edit model carries no password.
        return View(new EditUserViewModel
        {
            Id = user.Id,
            Username = user.Username,
            Email = user.Email,
            FullName = user.FullName,
            RoleId = user.Role.Id,
            Status = Enum.Parse<UserStatus>(user.Status, ignoreCase: true)
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(EditUserViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            await PopulateRolesAsync(cancellationToken);
            return View(model);
        }

        try
        {
            // The update request has no password field, so in this controller a password changes
            // only through ResetPassword.
            await _users.UpdateAsync(model.Id, new UpdateUserRequest
            {
                Username = model.Username,
                Email = model.Email,
                FullName = model.FullName,
                RoleId = model.RoleId,
                Status = model.Status.ToString()
            }, actorId: _currentUser.UserId, cancellationToken);
        }
        catch (ValidationFailedException ex)
        {
            AddModelErrors(ex);
            await PopulateRolesAsync(cancellationToken);
            return View(model);
        }
        catch (NotFoundException)
        {
            return NotFound();
        }

        TempData["Success"] = $"User \"{model.Username}\" updated.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(long id, CancellationToken cancellationToken)
    {
        try
        {
            // A refusal from the service arrives as ForbiddenException and is shown as a flash
            // error on the list. Only a missing user gives a 404.
            await _users.DeleteAsync(id, actorId: _currentUser.UserId, cancellationToken);
            TempData["Success"] = "User deleted.";
        }
        catch (ForbiddenException ex)
        {
            TempData["Error"] = ex.Message;
        }
        catch (NotFoundException)
        {
            return NotFound();
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> ResetPassword(long id, CancellationToken cancellationToken)
    {
        UserDto user;
        try
        {
            user = await _users.FindAsync(id, cancellationToken);
        }
        catch (NotFoundException)
        {
            return NotFound();
        }

        // The username is kept in the model so the POST can name the user in its success message
        // without another lookup.
        return View(new ResetPasswordViewModel { Id = user.Id, Username = user.Username });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetPassword(ResetPasswordViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            // Unlike Create and Edit, the reset paths load no roles before re-rendering.
            return View(model);
        }

        try
        {
            await _users.ResetPasswordAsync(model.Id, model.NewPassword, actorId: _currentUser.UserId, cancellationToken);
        }
        catch (ValidationFailedException ex)
        {
            AddModelErrors(ex);
            return View(model);
        }
        catch (NotFoundException)
        {
            return NotFound();
        }

        TempData["Success"] = $"Password reset for \"{model.Username}\" — they must change it on next login.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Map Application field names onto the view model's expected member names.</summary>
    private void AddModelErrors(ValidationFailedException ex)
    {
        // When the exception carries no per-field errors, its message becomes a form-wide error so
        // the failure is still shown.
        if (ex.Errors.Count == 0)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            return;
        }

        foreach (var (field, message) in ex.Errors)
        {
            // For example, an error on "role_id" is keyed to RoleId and shows beside that field.
            // An error on an unlisted name such as "email" gets the empty key and applies to the
            // form as a whole.
            ModelState.AddModelError(MapFieldName(field), message);
        }
    }

    /// <summary>
    /// Keys are taken from CreateUserViewModel member names. The edit form relies on
    /// EditUserViewModel using the same name, RoleId. "branch_id" and every unlisted name map to
    /// the empty key.
    /// </summary>
    private static string MapFieldName(string field) => field switch
    {
        "role_id" => nameof(CreateUserViewModel.RoleId),
        "branch_id" => string.Empty,
        "password" => nameof(CreateUserViewModel.Password),
        _ => string.Empty
    };

    /// <summary>
    /// Queries all roles on each call with no caching, since ViewBag is rebuilt on every request.
    /// </summary>
    private async Task PopulateRolesAsync(CancellationToken cancellationToken) =>
        ViewBag.Roles = await _roles.ListAsync(cancellationToken);
}
