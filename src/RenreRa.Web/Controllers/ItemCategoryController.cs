/*
 * Lists and creates item categories for the company held in CompanyContext, and sends the user to
 * the company page when no company is set. Index and the Create POST both fill ViewBag.List and
 * ViewBag.ParentCategories from one fetched list, so the table and the parent choices always
 * match. A successful create redirects to Index with a TempData message. A validation failure or
 * AccountingException re-renders the Index view with the posted input and errors.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>Items → Item Category sub-tab: create and list item categories.</summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class ItemCategoryController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public ItemCategoryController(IMasterDataService masters, CompanyContext companyContext)
    {
        _masters = masters;
        _companyContext = companyContext;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Every service call needs a company id, so this check comes first; TempData keeps the
        // message across the redirect.
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var categories = await _masters.ListItemCategoriesAsync(_companyContext.CompanyId.Value, cancellationToken);
        // One list serves both the table and the parent dropdown, so any existing category can be
        // picked as a parent.
        ViewBag.List = categories;
        ViewBag.ParentCategories = categories;
        return View(new CreateItemCategoryViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateItemCategoryViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // With an invalid model the service is skipped and flow falls through to reload the lists
        // and redisplay the form.
        if (ModelState.IsValid)
        {
            try
            {
                await _masters.CreateItemCategoryAsync(
                    _companyContext.CompanyId.Value,
                    new CreateItemCategoryRequest { Name = model.Name, ParentCategoryId = model.ParentCategoryId },
                    cancellationToken);

                TempData["Success"] = $"Category \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // The empty key shows the service's message in the model-level summary rather than
                // beside one field.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag lasts only for the current request, so the lists must be fetched again before
        // the form is rendered.
        var categories = await _masters.ListItemCategoriesAsync(_companyContext.CompanyId.Value, cancellationToken);
        ViewBag.List = categories;
        ViewBag.ParentCategories = categories;
        // Renders the Index view by name, so the form reappears beside the list with the user's
        // input and errors.
        return View("Index", model);
    }
}
