/*
 * For authenticated requests, reloads the user named by the cookie's NameIdentifier and compares
 * its security stamp with the one the cookie carries. A missing user or a changed stamp signs the
 * cookie out and swaps context.User for an anonymous principal, so later components in the same
 * request see no user. Otherwise CurrentUser is populated from the resolved record.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using RenreRa.Application.Interfaces;
using RenreRa.Infrastructure.Security;

namespace RenreRa.Web.Middleware;

public sealed class CurrentUserMiddleware
{
    private readonly RequestDelegate _next;

    public CurrentUserMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ICurrentUserResolver resolver,
        CurrentUser currentUser)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var id = long.Parse(context.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var cookieStamp = context.User.FindFirstValue("security_stamp");

            var resolved = await resolver.ResolveAsync(id, context.RequestAborted);

            if (resolved is null || resolved.SecurityStamp != cookieStamp)
            {
                await context.SignOutAsync("Cookies");
                context.User = new ClaimsPrincipal(new ClaimsIdentity());
            }
            else
            {
                currentUser.Populate(resolved);
            }
        }

        await _next(context);
    }
}
