/*
 * Serves read-only role pages to callers who satisfy the role.manage permission policy. Index
 * lists every role from the role management service, and Details shows a single role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Application.Exceptions;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:role.manage")]
public sealed class RoleController : Controller
{
    private readonly IRoleManagementService roles;

    public RoleController(IRoleManagementService roles) => this.roles = roles;

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var list = await roles.ListAsync(cancellationToken);
        return View(list);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        try
        {
            return View(await roles.FindAsync(id, cancellationToken));
        }
        catch (NotFoundException)
        {
            // Only a NotFoundException from FindAsync becomes a 404 here; any other failure
            // propagates.
            return NotFound();
        }
    }
}
