/*
 * Lists and creates GST rates for the company in CompanyContext, under the company.manage policy,
 * with the same flow as the godown pages. Without a selected company both actions redirect to the
 * company page. A valid form is copied field by field into a CreateGstRateRequest, and success
 * redirects to Index with a TempData message. Validation failures and an AccountingException both
 * end by reloading the rate list and re-rendering Index with the posted values.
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
public sealed class GstRateController : Controller
{
    private readonly IMasterDataService masters;
    private readonly CompanyContext companyContext;

    public GstRateController(IMasterDataService masters, CompanyContext companyContext)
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

        ViewBag.List = await masters.ListGstRatesAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateGstRateViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateGstRateViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // An invalid model skips the create and goes straight to the reload and re-render below.
        if (ModelState.IsValid)
        {
            try
            {
                await masters.CreateGstRateAsync(
                    companyContext.CompanyId.Value,
                    new CreateGstRateRequest
                    {
                        Name = model.Name,
                        Rate = model.Rate,
                        CessRate = model.CessRate,
                        TaxCategory = model.TaxCategory,
                        EffectiveFrom = model.EffectiveFrom
                    },
                    cancellationToken);
                TempData["Success"] = $"GST rate \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException exception)
            {
                // The service's error is shown as a model-level message, and the form keeps the
                // user's input for correction.
                ModelState.AddModelError(string.Empty, exception.Message);
            }
        }

        // The list must be loaded again here because ViewBag does not carry over from the earlier
        // Index request.
        ViewBag.List = await masters.ListGstRatesAsync(companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
