/*
 * Lists and creates cost centres for the company in CompanyContext, and both actions redirect to
 * the company list when none is selected. Index renders a blank create form beside the existing
 * cost centres in ViewBag.List, and Create posts that form back.
 */
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class CostCentreController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public CostCentreController(IMasterDataService masters, CompanyContext companyContext)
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

        // The list travels in ViewBag while the model is the blank form, so one view serves both
        // listing and creating.
        ViewBag.List = await _masters.ListCostCentresAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateCostCentreViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateCostCentreViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        if (ModelState.IsValid)
        {
            try
            {
                await _masters.CreateCostCentreAsync(_companyContext.CompanyId.Value, new()
                {
                    Name = model.Name,
                    ParentCostCentreId = model.ParentCostCentreId
                }, cancellationToken);
                TempData["Success"] = $"Cost centre \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // A rule failure from the service becomes a form-level error rather than a field
                // error, and the submitted values are kept.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // This is reached on invalid input or a caught AccountingException. The list is reloaded
        // because ViewBag is not carried over, and the Index view is rendered with the posted
        // model.
        ViewBag.List = await _masters.ListCostCentresAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(nameof(Index), model);
    }
}
