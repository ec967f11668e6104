/*
 * Serves TCS categories on a single page. Index loads the existing categories into ViewBag and
 * renders an empty creation form beside them, and Create posts that form to the statutory service.
 * A failed Create re-renders the Index view with the user's input and a freshly loaded list. Both
 * actions therefore need a company from CompanyContext and redirect to the company page without
 * one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// TCS categories with effective-dated rates and thresholds.
/// Gated by company.manage.
/// </summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class TcsCategoryController(
    IStatutoryService statutory,
    CompanyContext companyContext) : Controller
{
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.List = await statutory.ListTcsCategoriesAsync(companyContext.CompanyId.Value, false, cancellationToken);
        // The view's model is the empty creation form, while the category list travels separately
        // in ViewBag.List.
        return View(new CreateTcsCategoryViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateTcsCategoryViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // Rate, threshold and effective dates are passed through unchanged. The controller
                // does not compare the two dates, so any such check rests with the service and
                // surfaces as AccountingException.
                await statutory.CreateTcsCategoryAsync(companyContext.CompanyId.Value,
                    new CreateTcsCategoryRequest
                    {
                        CategoryCode = model.CategoryCode,
                        Description = model.Description,
                        Rate = model.Rate,
                        ThresholdAmount = model.ThresholdAmount,
                        EffectiveFrom = model.EffectiveFrom,
                        EffectiveUntil = model.EffectiveUntil
                    }, cancellationToken);
                TempData["Success"] = $"TCS category \"{model.CategoryCode}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag.List is not posted back, so it is reloaded here. The view is named explicitly so
        // the failed form renders on the Index page together with the list.
        ViewBag.List = await statutory.ListTcsCategoriesAsync(companyContext.CompanyId.Value, false, cancellationToken);
        return View("Index", model);
    }
}
