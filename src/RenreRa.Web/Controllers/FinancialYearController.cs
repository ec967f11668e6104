/*
 * Handles the financial-year screens of the web app by passing each request to
 * ICompanySetupService or IYearEndService for the active company. Every action except Switch first
 * checks CompanyContext for a company id and, if none is set, redirects to the company page with
 * an error in TempData. Service rule failures arrive as AccountingException and are shown in one
 * of two ways: as a form error when the form is redisplayed, or as a TempData message after a
 * redirect. Close, Reopen and CarryForward pass the signed-in user's id to the service, and Close
 * and Reopen also pass the client IP.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.YearEnd;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Financial years and year-end: listing, creation, the quick switch of the
/// working year, the pre-close check, close, audited reopen, carry-forward of
/// opening balances and the year-end audit report.
/// </summary>
public sealed class FinancialYearController : Controller
{
    private readonly ICompanySetupService _companySetup;
    private readonly IYearEndService _yearEnd;
    /// <summary>
    /// Supplies the active company id that scopes every service call, so one company cannot reach
    /// another company's years through these actions.
    /// </summary>
    private readonly CompanyContext _companyContext;
    /// <summary>
    /// Gives the acting user id for Close, Reopen and CarryForward; the null-forgiving
    /// UserId!.Value only silences the warning, so a request without an id still fails at run time.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public FinancialYearController(
        ICompanySetupService companySetup,
        IYearEndService yearEnd,
        CompanyContext companyContext,
        ICurrentUser currentUser)
    {
        _companySetup = companySetup;
        _yearEnd = yearEnd;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Lists the active company's years, passing the service result straight to the view as its
    /// model.
    /// </summary>
    [Authorize(Policy = "permission:company.manage")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var years = await _companySetup.ListFinancialYearsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(years);
    }

    [HttpGet]
    [Authorize(Policy = "permission:company.manage")]
    public IActionResult Create()
    {
        // Applies the same company guard as the POST, so the form is never offered when there is
        // no company to attach a year to.
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        return View(new CreateFinancialYearViewModel());
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateFinancialYearViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Validation errors return the form directly; unlike customer creation, this form needs no
        // dropdown data.
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        try
        {
            await _companySetup.CreateFinancialYearAsync(
                _companyContext.CompanyId.Value,
                new CreateFinancialYearRequest { Code = model.Code, StartDate = model.StartDate, EndDate = model.EndDate },
                cancellationToken);
        }
        catch (AccountingException ex)
        {
            // Uses the empty key to make this a model-level error, so the service's message
            // appears in the validation summary rather than beside one field.
            ModelState.AddModelError(string.Empty, ex.Message);
            return View(model);
        }

        // Runs only after the service returns, and is followed by a redirect, so refreshing the
        // list page does not submit the form again.
        TempData["Success"] = $"Financial year \"{model.Code}\" created.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// This action has no permission policy and no company guard of its own, unlike the other
    /// actions here.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Switch(long financialYearId, string? returnUrl)
    {
        // The chosen year lives only in session, stored as a string; the id is not checked against
        // the current company here.
        HttpContext.Session.SetString("FinancialYearId", financialYearId.ToString());

        // IsLocalUrl rejects absolute and protocol-relative targets, so the redirect cannot leave
        // the site; otherwise the user lands on the home page.
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
        {
            return Redirect(returnUrl);
        }

        return RedirectToAction("Index", "Home");
    }

    /// <summary>
    /// Runs the read-only pre-close check and renders its result; a failed Close redirects back
    /// here, so the check and the error appear together.
    /// </summary>
    [Authorize(Policy = "permission:company.manage")]
    public async Task<IActionResult> PreClose(long id, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var result = await _yearEnd.GetPreCloseCheckAsync(_companyContext.CompanyId.Value, id, cancellationToken);
        return View(result);
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Close(long id, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        try
        {
            // RemoteIpAddress can be null, and the ?. operator then passes null to the service
            // instead of throwing.
            await _yearEnd.CloseFinancialYearAsync(
                _companyContext.CompanyId.Value,
                id,
                _currentUser.UserId!.Value,
                HttpContext.Connection.RemoteIpAddress?.ToString(),
                cancellationToken);

            TempData["Success"] = "Financial year closed.";
            return RedirectToAction(nameof(Index));
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
            // The anonymous route value carries the year id back, so PreClose reloads the check
            // for the same year.
            return RedirectToAction(nameof(PreClose), new { id });
        }
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Reopen(long id, string reason, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Reason is passed through unchecked, so empty input is left to the service.
        try
        {
            // Unlike Close, this action returns to the list whether the reopen succeeded or
            // failed, and only the TempData key differs between the two outcomes.
            await _yearEnd.ReopenFinancialYearAsync(
                _companyContext.CompanyId.Value,
                id,
                _currentUser.UserId!.Value,
                reason,
                HttpContext.Connection.RemoteIpAddress?.ToString(),
                cancellationToken);

            TempData["Success"] = "Financial year reopened (audited).";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CarryForward(long id, long toFinancialYearId, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        try
        {
            // id is the source year and toFinancialYearId the target whose opening balances are
            // written.
            var result = await _yearEnd.CarryForwardOpeningBalancesAsync(
                _companyContext.CompanyId.Value, id, toFinancialYearId, _currentUser.UserId!.Value, cancellationToken);

            // An out-of-balance opening trial balance is still reported as success; only the
            // message text flags it.
            TempData["Success"] =
                $"Carried forward {result.LedgerCount} ledger balance(s). " +
                $"Opening trial balance: {(result.OpeningTrialBalanceBalanced ? "balanced" : "OUT OF BALANCE")}.";
        }
        catch (AccountingException ex)
        {
            // Errors go to TempData because the action always redirects to the list and never
            // redisplays a form.
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Index));
    }

    [Authorize(Policy = "permission:company.manage")]
    public async Task<IActionResult> AuditReport(long id, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // This call has no try/catch, so an AccountingException thrown while building the report
        // is not turned into a TempData message here, as it is in Close, Reopen and CarryForward.
        var report = await _yearEnd.GetYearEndAuditReportAsync(_companyContext.CompanyId.Value, id, cancellationToken);
        return View(report);
    }
}
