/*
 * Lists brands of the company held in CompanyContext and creates new ones, for users with the
 * company-management permission. A GET to Index fills ViewBag with the brands and shows a blank
 * form. A POST to Create maps that form to a create request for the master data service, then
 * redirects to Index once it succeeds. With no CompanyId, either action redirects to the company
 * page and sets an error message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class BrandController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;

    public BrandController(IMasterDataService masters, CompanyContext companyContext)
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

        ViewBag.List = await _masters.ListBrandsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateBrandViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateBrandViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Create a company first."; return RedirectToAction("Index", "Company"); }

        if (ModelState.IsValid)
        {
            try
            {
                // The brand is tied to the current company's id, never to a value taken from the
                // form.
                await _masters.CreateBrandAsync(
                    _companyContext.CompanyId.Value,
                    new RenreRa.Application.DTOs.Masters.CreateBrandRequest
                    {
                        Name = model.Name,
                        Code = model.Code,
                        Description = model.Description,
                    },
                    cancellationToken);
                TempData["Success"] = $"Brand \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (RenreRa.Application.Exceptions.AccountingException ex)
            {
                // An AccountingException message from the service is added as a model-wide error,
                // so the view can show it above the fields.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The brand list is fetched again so the re-rendered Index view has its list after a
        // failed or invalid post.
        ViewBag.List = await _masters.ListBrandsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View("Index", model);
    }
}
