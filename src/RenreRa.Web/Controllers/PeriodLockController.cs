/*
 * Lists, locks and unlocks accounting periods through IYearEndService for users who pass the
 * company-management policy. Index needs only a selected company. Lock also needs a financial
 * year, because the lock is recorded against the company, the year, the posted dates and the
 * acting user's id. Unlock identifies the lock by id alone and does not read CompanyContext. Each
 * post redirects to Index with a success message, and exceptions from the service are not caught
 * here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class PeriodLockController : Controller
{
    private readonly IYearEndService _yearEnd;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public PeriodLockController(
        IYearEndService yearEnd,
        CompanyContext companyContext,
        ICurrentUser currentUser)
    {
        _yearEnd = yearEnd;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        var list = await _yearEnd.ListPeriodLocksAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(list);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Lock(DateOnly periodStart, DateOnly periodEnd, CancellationToken cancellationToken)
    {
        // Both ids are needed before locking; if either one is missing, the user is redirected to
        // the company page.
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // The posted dates are passed on exactly as bound, without checks in this action. If
        // UserId is null, the .Value call throws InvalidOperationException.
        await _yearEnd.LockPeriodAsync(
            _companyContext.CompanyId.Value,
            _companyContext.FinancialYearId.Value,
            periodStart,
            periodEnd,
            _currentUser.UserId!.Value,
            cancellationToken);

        TempData["Success"] = "Period locked.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Unlock(long id, CancellationToken cancellationToken)
    {
        // Unlike Lock, this needs no company or financial year; only the lock id and the acting
        // user's id are sent.
        await _yearEnd.UnlockPeriodAsync(id, _currentUser.UserId!.Value, cancellationToken);
        TempData["Success"] = "Period unlocked.";
        return RedirectToAction(nameof(Index));
    }
}
