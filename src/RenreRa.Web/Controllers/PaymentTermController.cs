/*
 * Lets a user who passes the company-management policy list and add payment terms, each a name and
 * a day count, for the company in CompanyContext. Without a selected company, both actions
 * redirect to the company page with an error. Index puts the current terms in ViewBag.List beside
 * an empty form. Create passes valid input to IMasterDataService and, on success, redirects to
 * Index with a success message. If the service raises AccountingException, or the input is
 * invalid, the Index view is re-rendered with the list and the submitted values.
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
public sealed class PaymentTermController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public PaymentTermController(IMasterDataService masters, CompanyContext companyContext)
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

        ViewBag.List = await _masters.ListPaymentTermsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreatePaymentTermViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreatePaymentTermViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // When validation fails, no term is created and the method goes straight to re-rendering
        // the form.
        if (ModelState.IsValid)
        {
            try
            {
                await _masters.CreatePaymentTermAsync(
                    _companyContext.CompanyId.Value,
                    new CreatePaymentTermRequest
                    {
                        Name = model.Name,
                        Days = model.Days
                    },
                    cancellationToken);

                TempData["Success"] = $"Payment term \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag does not survive between requests, so the list is fetched again before the Index
        // view is reused.
        ViewBag.List = await _masters.ListPaymentTermsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
