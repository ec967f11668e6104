/*
 * Lists stock items, shows and handles the item creation form, and switches an item's active flag,
 * all for the company in CompanyContext. The GET form needs at least one unit.
 * PopulateDropdownsAsync loads units, categories, brands and GST rates into ViewBag and reports
 * whether any unit exists; when none does, the user is sent to the Unit page. The POST copies the
 * view model into a CreateItemRequest, adds the current user's id, and redirects to Index on
 * success. On invalid input or an AccountingException it reloads the dropdowns and re-renders the
 * form. SetActive does nothing without a company but still redirects to Index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>Inventory → Item: create and list stock items.</summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class ItemController : Controller
{
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;
    /// <summary>
    /// Supplies the user id that is handed to CreateItemAsync alongside the request.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public ItemController(IMasterDataService masters, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _masters = masters;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        var items = await _masters.ListItemsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(items);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // One call both fills the dropdowns and reports whether units exist; with zero units the
        // form is not shown and the user goes to the Unit page.
        var hasUnits = await PopulateDropdownsAsync(cancellationToken);
        if (!hasUnits)
        {
            TempData["Error"] = "Create a unit first.";
            return RedirectToAction("Index", "Unit");
        }
        return View(new CreateItemViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateItemViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Invalid input skips the service and drops to the dropdown reload below.
        if (ModelState.IsValid)
        {
            try
            {
                // Fields are copied one by one, so a property added to CreateItemViewModel reaches
                // the service only if it is also copied here.
                await _masters.CreateItemAsync(
                    _companyContext.CompanyId.Value,
                    new CreateItemRequest
                    {
                        Code = model.Code,
                        Name = model.Name,
                        CategoryId = model.CategoryId,
                        BrandId = model.BrandId,
                        UnitId = model.UnitId,
                        AltUnitId = model.AltUnitId,
                        ConversionFactor = model.ConversionFactor,
                        HsnSac = model.HsnSac,
                        GstRateId = model.GstRateId,
                        PurchaseRate = model.PurchaseRate,
                        SalesRate = model.SalesRate,
                        Mrp = model.Mrp,
                        OpeningQty = model.OpeningQty,
                        OpeningRate = model.OpeningRate,
                        MinStock = model.MinStock,
                        MaxStock = model.MaxStock,
                        ReorderLevel = model.ReorderLevel,
                        Barcode = model.Barcode,
                        BatchApplicable = model.BatchApplicable,
                        SerialApplicable = model.SerialApplicable,
                        ExpiryApplicable = model.ExpiryApplicable,
                    },
                    _currentUser.UserId,
                    cancellationToken);

                TempData["Success"] = $"Item \"{model.Name}\" created.";
                return RedirectToAction(nameof(Index));
            }
            catch (AccountingException ex)
            {
                // The empty key places the service's message in the form-wide summary.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The unit check result is not used on this path; the form is re-rendered with whatever
        // lists exist now.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(long id, bool isActive, CancellationToken cancellationToken)
    {
        // Without a company the update is skipped with no message, and the redirect happens either
        // way.
        if (_companyContext.CompanyId.HasValue)
        {
            // The item id and the new flag come from the posted form; the company id is passed
            // with them.
            await _masters.SetItemActiveAsync(_companyContext.CompanyId.Value, id, isActive, cancellationToken);
        }
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Loads unit/category/brand/GST-rate lists into <c>ViewBag</c>; returns true when at least one unit exists.</summary>
    private async Task<bool> PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // The ! only silences nullability warnings. Callers must have checked CompanyId.HasValue,
        // or .Value throws InvalidOperationException.
        var units = await _masters.ListUnitsAsync(_companyContext.CompanyId!.Value, cancellationToken);

        ViewBag.Units = units;
        ViewBag.Categories = await _masters.ListItemCategoriesAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Brands = await _masters.ListBrandsAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.GstRates = await _masters.ListGstRatesAsync(_companyContext.CompanyId!.Value, cancellationToken);

        // Only units decide the result: with 2 units and 0 brands it returns true, and empty
        // categories, brands or GST rates still allow the form.
        return units.Count > 0;
    }
}
