/*
 * Manages supplier records for the company held in CompanyContext. Index lists them. The GET and
 * POST Create actions show a form and copy its fields into a CreatePartyRequest. SetActive
 * switches a supplier on or off. Account groups and payment terms for the form's dropdowns come
 * from the company setup and master data services and are placed in ViewBag. Index and Create
 * redirect to the company page when no company is selected, and errors raised by the service come
 * back as model errors on the redisplayed form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Lists, creates and activates/deactivates suppliers for the current
/// company. Gated by company.manage.
/// </summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class SupplierController(
    IMasterDataService masters,
    ICompanySetupService companySetup,
    CompanyContext companyContext,
    ICurrentUser currentUser) : Controller
{
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var parties = await masters.ListSuppliersAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(parties);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);
        return View(new CreateSupplierViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateSupplierViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // The controller adds no rules of its own here. The view model's validation decides
        // whether the service is called, and anything the service rejects comes back as
        // AccountingException.
        if (ModelState.IsValid)
        {
            try
            {
                // Each form field is copied one to one into the request, and the company is passed
                // separately as the first argument. UserId is passed without !, so this call
                // accepts a nullable user id.
                await masters.CreateSupplierAsync(
                    companyContext.CompanyId.Value,
                    new CreatePartyRequest
                    {
                        Code = model.Code,
                        Name = model.Name,
                        AccountGroupId = model.AccountGroupId,
                        GstRegistrationType = model.GstRegistrationType,
                        Gstin = model.Gstin,
                        Pan = model.Pan,
                        State = model.State,
                        StateCode = model.StateCode,
                        City = model.City,
                        Address = model.Address,
                        Pincode = model.Pincode,
                        CreditLimit = model.CreditLimit,
                        CreditDays = model.CreditDays,
                        PaymentTermId = model.PaymentTermId
                    },
                    currentUser.UserId, cancellationToken);

                // Redirects to the list, with a success message naming the new supplier.
                TempData["Success"] = $"Supplier \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // Dropdown lists are held in ViewBag and not posted back, so they are reloaded before the
        // form is shown again.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(long id, bool isActive, CancellationToken cancellationToken)
    {
        // When no company is selected, nothing changes and the request returns to Index, which
        // then redirects to the company page.
        if (companyContext.CompanyId.HasValue)
        {
            await masters.SetSupplierActiveAsync(companyContext.CompanyId.Value, id, isActive, cancellationToken);
        }

        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // Dereferences CompanyId with !, so this is only called after the company check in either
        // Create action.
        ViewBag.AccountGroups = await companySetup.ListAccountGroupsFlatAsync(
            companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.PaymentTerms = await masters.ListPaymentTermsAsync(
            companyContext.CompanyId.Value, cancellationToken);
    }
}
