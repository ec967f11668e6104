/*
 * Shows and adds branches for the company chosen in CompanyContext, for users holding the
 * company-management permission. Index puts the company's branch list in ViewBag and renders an
 * empty form. Create sends a posted form to the master data service and, on success, redirects
 * back to Index, so refreshing the page does not post again. Both actions need a CompanyId and
 * otherwise send the user to the company page with an error message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class BranchController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public BranchController(IMasterDataService masters, CompanyContext companyContext)
    {
        _masters = masters;
        _companyContext = companyContext;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.List = await _masters.ListBranchesAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateBranchViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateBranchViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Create a company first."; return RedirectToAction("Index", "Company"); }

        if (ModelState.IsValid)
        {
            try
            {
                // The CompanyId comes from the request's context, not from the posted model.
                await _masters.CreateBranchAsync(
                    _companyContext.CompanyId.Value,
                    new RenreRa.Application.DTOs.Masters.CreateBranchRequest
                    {
                        Name = model.Name,
                        Code = model.Code,
                        IsDefault = model.IsDefault,
                    },
                    cancellationToken);
                TempData["Success"] = $"Branch \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (RenreRa.Application.Exceptions.AccountingException ex)
            {
                // A rule failure reported by the service becomes a form-level error, so the form
                // is shown again with the user's input kept.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The list is loaded again because the Index view reads ViewBag.List and this path does
        // not pass through Index.
        ViewBag.List = await _masters.ListBranchesAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
