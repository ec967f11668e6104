/*
 * Lists a company's units of measure and handles the form that adds one, scoped to the company in
 * CompanyContext. Both actions send the user to the company page when no company is selected. A
 * failed Create re-renders the Index view with the unit list reloaded and the entered values kept.
 * A successful Create redirects to Index with a TempData message, so refreshing the page does not
 * resubmit.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>Manage units of measure.</summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class UnitController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public UnitController(IMasterDataService masters, CompanyContext companyContext)
    {
        _masters = masters;
        _companyContext = companyContext;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // The view reads the list from ViewBag.List, and the model carries only the empty create
        // form.
        ViewBag.List = await _masters.ListUnitsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateUnitViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateUnitViewModel model, CancellationToken cancellationToken)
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
                // The three fields are copied unchanged, and any AccountingException the service
                // raises is caught below.
                await _masters.CreateUnitAsync(_companyContext.CompanyId.Value, new CreateUnitRequest
                {
                    Name = model.Name,
                    ShortName = model.ShortName,
                    DecimalPlaces = model.DecimalPlaces
                }, cancellationToken);
                TempData["Success"] = $"Unit \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // The empty key attaches the message to the whole form rather than to one field.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // Reached on invalid input or a caught service error. The list must be reloaded before
        // re-rendering Index.
        ViewBag.List = await _masters.ListUnitsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
