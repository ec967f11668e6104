/*
 * Lists and creates godowns for the company held in CompanyContext, under the company.manage
 * permission policy. Both actions need a selected company; without one they redirect to the
 * company page with an error in TempData. A successful create redirects back to Index with a
 * success message. An invalid form or an AccountingException instead re-renders the Index view
 * with the posted model, after reloading the godown and branch lists that Index also loads.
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
public sealed class GodownController : Controller
{
    private readonly IMasterDataService masters;
    private readonly CompanyContext companyContext;

    public GodownController(IMasterDataService masters, CompanyContext companyContext)
    {
        this.masters = masters;
        this.companyContext = companyContext;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.List = await masters.ListGodownsAsync(companyContext.CompanyId.Value, cancellationToken);
        // Branches are loaded next to the godowns so the page has them for the form, and Create
        // reloads both lists before it re-renders for the same reason.
        ViewBag.Branches = await masters.ListBranchesAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateGodownViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateGodownViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // When validation fails the service is not called, and control falls through to the reload
        // and re-render at the end.
        if (ModelState.IsValid)
        {
            try
            {
                await masters.CreateGodownAsync(
                    companyContext.CompanyId.Value,
                    new CreateGodownRequest
                    {
                        Name = model.Name,
                        Code = model.Code,
                        BranchId = model.BranchId,
                        IsDefault = model.IsDefault
                    },
                    cancellationToken);
                TempData["Success"] = $"Godown \"{model.Name}\" created.";
                // Redirecting after the post means a browser refresh repeats the GET, not the
                // create.
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException exception)
            {
                // The empty key makes the service's message a form-wide error rather than one tied
                // to a field.
                ModelState.AddModelError(string.Empty, exception.Message);
            }
        }

        ViewBag.List = await masters.ListGodownsAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Branches = await masters.ListBranchesAsync(companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
