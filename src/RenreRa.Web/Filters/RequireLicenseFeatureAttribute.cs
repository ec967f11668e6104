using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using RenreRa.Application.Interfaces;

namespace RenreRa.Web.Filters;

/// <summary>
/// Action filter that blocks the request when the named licence feature is not
/// unlocked. The check mirrors a server-side <c>ILicenseService</c> call; it
/// does NOT depend on any client-side UI state.
/// </summary>
public sealed class RequireLicenseFeatureAttribute : Attribute, IAsyncActionFilter
{
    private readonly string _key;

    public RequireLicenseFeatureAttribute(string featureKey)
    {
        _key = featureKey;
    }

    /// <summary>
    /// The licence service is fetched per request because attributes are constructed once and
    /// cannot take scoped services.
    /// </summary>
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var license = context.HttpContext.RequestServices.GetRequiredService<ILicenseService>();
        var result = await license.CheckFeatureAccessAsync(_key, context.HttpContext.RequestAborted);

        // Only an allowed result runs the action; otherwise it is short-circuited and never
        // executes.
        if (result.Allowed)
        {
            await next();
            return;
        }

        // Shows the locked page with status 403 and passes the service's reason to the view.
        context.Result = new ViewResult
        {
            ViewName = "~/Views/License/FeatureLocked.cshtml",
            StatusCode = StatusCodes.Status403Forbidden,
            ViewData = new Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary(
                new Microsoft.AspNetCore.Mvc.ModelBinding.EmptyModelMetadataProvider(),
                context.ModelState)
            {
                ["Reason"] = result.Reason,
            },
        };
    }
}
