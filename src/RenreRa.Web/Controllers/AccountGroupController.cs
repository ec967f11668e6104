/*
 * Lists and creates account groups for the company selected in CompanyContext, behind the
 * company.manage permission policy. Each action first checks that a company is selected, and
 * otherwise puts an error in TempData and redirects to the company page. Create follows
 * post-redirect-get: validation errors or an AccountingException re-render the form, and success
 * sets a TempData message and redirects to Index. Every path that renders the Create view refills
 * ViewBag.ParentGroups first, because ViewBag does not carry over between requests.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class AccountGroupController : Controller
{
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public AccountGroupController(
        ICompanySetupService companySetup,
        CompanyContext companyContext,
        ICurrentUser currentUser)
    {
        _companySetup = companySetup;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Index shows the groups as a tree, while the Create form's parent list uses the flat
        // listing instead.
        var groups = await _companySetup.ListAccountGroupTreeAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(groups);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateParentGroupsAsync(cancellationToken);
        return View(new CreateAccountGroupViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateAccountGroupViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        if (!ModelState.IsValid)
        {
            await PopulateParentGroupsAsync(cancellationToken);
            return View(model);
        }

        try
        {
            // UserId is passed through as nullable, so a missing current user reaches the service
            // as null rather than throwing here.
            await _companySetup.CreateAccountGroupAsync(
                _companyContext.CompanyId.Value,
                new CreateAccountGroupRequest
                {
                    Name = model.Name,
                    ParentGroupId = model.ParentGroupId,
                    Nature = model.Nature,
                    AffectsPl = model.AffectsPl,
                },
                _currentUser.UserId,
                cancellationToken);
        }
        catch (AccountingException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            // The parent list must be reloaded before re-rendering, since ViewBag starts empty on
            // this POST.
            await PopulateParentGroupsAsync(cancellationToken);
            return View(model);
        }

        TempData["Success"] = $"Account group \"{model.Name}\" created.";
        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateParentGroupsAsync(CancellationToken cancellationToken)
    {
        // Every caller checks CompanyId before calling, so the ! assumes a selected company.
        // OrderBy is a stable sort, so groups with equal names keep the service's order.
        var groups = await _companySetup.ListAccountGroupsFlatAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.ParentGroups = groups.OrderBy(g => g.Name).ToList();
    }
}
