/*
 * Grants a permission requirement when the current user holds that permission code. When the user
 * lacks it, the handler does nothing rather than failing, so the requirement stays unmet unless
 * another handler for it succeeds.
 */
namespace RenreRa.Web.Authorization;

using Microsoft.AspNetCore.Authorization;
using RenreRa.Application.Interfaces;

/// <summary>
/// Satisfies a <see cref="PermissionRequirement"/> when the current user has the required permission.
/// </summary>
public sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly ICurrentUser _currentUser;

    public PermissionAuthorizationHandler(ICurrentUser currentUser)
    {
        _currentUser = currentUser;
    }

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        // The check is synchronous, so the method returns an already-completed task whether or not
        // the requirement succeeds.
        if (_currentUser.HasPermission(requirement.Permission))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}

/// <summary>A single required application permission, referenced as "permission:&lt;code&gt;" in a policy.</summary>
public sealed class PermissionRequirement : IAuthorizationRequirement
{
    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }

    public string Permission { get; }
}
