/*
 * Lists, creates, activates or deactivates, and picks a default for customer records in the
 * company held by CompanyContext, through the master-data service. Every action first checks that
 * a company is selected: Index and both Create actions send the user to the company screen with an
 * error, while SetActive and SetDefault just return to the list without doing anything. A create
 * posts a CreatePartyRequest along with the current user's id. If the service throws
 * AccountingException, the form is shown again with the error message and refilled dropdowns.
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
/// Customer (debtor) master maintenance.
/// </summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class CustomerController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public CustomerController(
        IMasterDataService masters,
        ICompanySetupService companySetup,
        CompanyContext companyContext,
        ICurrentUser currentUser)
    {
        _masters = masters;
        _companySetup = companySetup;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // With no company selected, nothing can be listed, so the user is sent to create one
        // first.
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var customers = await _masters.ListCustomersAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(customers);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);
        return View(new CreateCustomerViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateCustomerViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // If validation fails, the service is not called and control falls through to show the
        // form again.
        if (ModelState.IsValid)
        {
            try
            {
                await _masters.CreateCustomerAsync(
                    _companyContext.CompanyId.Value,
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
                        PaymentTermId = model.PaymentTermId,
                        PriceLevel = model.PriceLevel,
                    },
                    _currentUser.UserId,
                    cancellationToken);

                // TempData survives the redirect, so the list page can show this message after the
                // post-redirect-get.
                TempData["Success"] = $"Customer \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // The empty key makes this a form-wide error shown in the validation summary, not
                // one tied to a field; control then falls through to show the form again.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag is not kept between requests, so the account group and payment term lists must
        // be loaded again on every redisplay.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(long id, bool isActive, CancellationToken cancellationToken)
    {
        // With no company selected, this is a silent no-op that still returns to the list.
        if (_companyContext.CompanyId.HasValue)
        {
            await _masters.SetCustomerActiveAsync(_companyContext.CompanyId.Value, id, isActive, cancellationToken);
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetDefault(long ledgerId, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId.HasValue)
        {
            await _masters.SetDefaultCustomerLedgerAsync(_companyContext.CompanyId.Value, ledgerId, cancellationToken);
            // The message is set only when the service was actually called.
            TempData["Success"] = "Walk-in default customer updated.";
        }

        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // The null-forgiving operator relies on every caller having already checked CompanyId;
        // calling this without a company would throw on .Value.
        ViewBag.AccountGroups = await _companySetup.ListAccountGroupsFlatAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.PaymentTerms = await _masters.ListPaymentTermsAsync(_companyContext.CompanyId.Value, cancellationToken);
    }
}
