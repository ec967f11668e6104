/*
 * Serves the page that lists a company's TDS sections and handles the form that adds one, both
 * scoped to the company in the injected CompanyContext. Index and a failed Create render the same
 * Index view, so each loads the section list into ViewBag.List first, inactive sections included.
 * A successful Create redirects to Index with a TempData message instead of rendering.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Statutory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>Manage TDS nature-of-payment sections, rates and thresholds.</summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class TdsSectionController : Controller
{
    private readonly IStatutoryService _statutory;
    private readonly CompanyContext _companyContext;

    public TdsSectionController(IStatutoryService statutory, CompanyContext companyContext)
    {
        _statutory = statutory;
        _companyContext = companyContext;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // With no company selected there is nothing to list, so the user is sent to the company
        // page with a flash error.
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.List = await _statutory.ListTdsSectionsAsync(_companyContext.CompanyId.Value, activeOnly: false, cancellationToken);
        return View(new CreateTdsSectionViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateTdsSectionViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // A blank or whitespace-only deductee type is sent as null rather than as an empty
                // string.
                await _statutory.CreateTdsSectionAsync(_companyContext.CompanyId.Value, new CreateTdsSectionRequest
                {
                    SectionCode = model.SectionCode,
                    NatureOfPayment = model.NatureOfPayment,
                    Rate = model.Rate,
                    ThresholdAmount = model.ThresholdAmount,
                    DeducteeType = string.IsNullOrWhiteSpace(model.DeducteeType) ? null : model.DeducteeType,
                    EffectiveFrom = model.EffectiveFrom,
                    EffectiveUntil = model.EffectiveUntil
                }, cancellationToken);
                TempData["Success"] = $"TDS section \"{model.SectionCode}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // Service rule failures become a form-wide error, and the form is redisplayed
                // below with the user's input.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag does not survive between requests, so the list is reloaded, and the view is
        // named because this action is Create.
        ViewBag.List = await _statutory.ListTdsSectionsAsync(_companyContext.CompanyId.Value, activeOnly: false, cancellationToken);
        return View("Index", model);
    }
}
