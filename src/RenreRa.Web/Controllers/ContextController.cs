/*
 * Sets or clears a session working-date override, then sends the user back to the page the request
 * came from.
 */
using RenreRa.Web.Extensions;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Session-scoped operating context.
/// </summary>
public sealed class ContextController : Controller
{
    private const string WorkingDateSessionKey = "WorkingDate";

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult WorkingDate(string? workingDate, bool reset = false)
    {
        // Only a string that parses exactly as yyyy-MM-dd is stored, and it is stored as given.
        // Reset, empty or unparseable input clears the key instead.
        if (!reset && !string.IsNullOrEmpty(workingDate)
            && DateOnly.TryParseExact(workingDate, "yyyy-MM-dd", out _))
        {
            HttpContext.Session.SetString(WorkingDateSessionKey, workingDate);
        }
        else
        {
            HttpContext.Session.Remove(WorkingDateSessionKey);
        }

        // An absolute Referer is cut down to its path and query, such as /Ledger?page=2. A missing
        // or relative Referer gives null and leads to the home page.
        var returnUrl = Uri.TryCreate(Request.Headers.Referer.ToString(), UriKind.Absolute, out var referer) ? referer.PathAndQuery : null;
        if (string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl))
            return RedirectToAction("Index", "Home");

        return Redirect(returnUrl);
    }
}
