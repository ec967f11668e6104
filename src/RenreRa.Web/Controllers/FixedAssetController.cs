/*
 * Serves the fixed-asset pages for the company selected in CompanyContext: listing assets,
 * registering assets and their categories, and posting capitalization, depreciation, transfer and
 * disposal. Reads and the create flow need a selected company, while the posting actions need a
 * selected financial year; each action checks the value it uses before calling .Value. The create
 * form's category, supplier and ledger lists travel in ViewBag, so they are loaded on the GET and
 * again whenever the form is redisplayed. POST actions turn AccountingException into a TempData
 * message or a model error, and every asset operation returns to that asset's Details page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.FixedAssets;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// The policy applies to every action here, so listing and viewing assets also require the
/// voucher.create permission.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class FixedAssetController : Controller
{
    private readonly IFixedAssetService _assets;
    private readonly IMasterDataService _masterData;
    private readonly ICompanySetupService _companySetup;
    /// <summary>
    /// Holds the selected company and financial year; either may be empty.
    /// </summary>
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public FixedAssetController(IFixedAssetService assets, IMasterDataService masterData, ICompanySetupService companySetup, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _assets = assets; _masterData = masterData; _companySetup = companySetup; _companyContext = companyContext; _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // With no company selected, the user is sent to company selection, and the message
        // survives the redirect in TempData.
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        var model = await _assets.ListAssetsAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(model);
    }

    [HttpGet]
    public async Task<IActionResult> New(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // These three lists fill the form's dropdowns, and ViewBag does not survive between
        // requests, so the POST action reloads them each time it redisplays the form.
        ViewBag.Categories = await _assets.ListAssetCategoriesAsync(_companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Suppliers = await _masterData.ListSuppliersAsync(_companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(new CreateAssetViewModel());
    }

    /// <summary>The category an asset is registered under carries the ledgers its postings use.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Category(CreateAssetCategoryRequest request, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        try
        {
            await _assets.CreateAssetCategoryAsync(_companyContext.CompanyId.Value, request, cancellationToken);
            TempData["Success"] = $"Asset category {request.Name} created.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        // On success or failure the user lands back on the asset form, where the reloaded category
        // list includes any new category. Only AccountingException is caught; other exceptions
        // propagate.
        return RedirectToAction(nameof(New));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> New(CreateAssetViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }

        // Invalid input redisplays the form with the submitted values and freshly loaded lists
        // instead of calling the service.
        if (!ModelState.IsValid)
        {
            ViewBag.Categories = await _assets.ListAssetCategoriesAsync(_companyContext.CompanyId.Value, cancellationToken);
            ViewBag.Suppliers = await _masterData.ListSuppliersAsync(_companyContext.CompanyId.Value, cancellationToken);
            ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId.Value, cancellationToken);
            return View(model);
        }

        try
        {
            // The null-forgiving operators on AssetCode, AssetName and DepreciationMethod depend
            // on validation having passed above. UserId must hold a value, since .Value on an
            // empty nullable throws.
            var id = await _assets.CreateAssetAsync(new CreateFixedAssetRequest
            {
                CompanyId = _companyContext.CompanyId.Value,
                AssetCode = model.AssetCode!,
                AssetName = model.AssetName!,
                CategoryId = model.CategoryId,
                PurchaseDate = model.PurchaseDate,
                SupplierLedgerId = model.SupplierLedgerId,
                InvoiceReference = model.InvoiceReference,
                PurchaseValue = model.PurchaseValue,
                GstAmount = model.GstAmount,
                Location = model.Location,
                UsefulLifeYears = model.UsefulLifeYears,
                DepreciationMethod = model.DepreciationMethod!,
                DepreciationRate = model.DepreciationRate,
                ResidualValue = model.ResidualValue
            }, _currentUser.UserId!.Value, cancellationToken);
            // Post-redirect-get to the new asset's page, using the id the service returned.
            return RedirectToAction(nameof(Details), new { id });
        }
        catch (AccountingException ex)
        {
            // Service rule failures are added under the empty key, so they appear as form-level
            // errors in the validation summary rather than against one field.
            ModelState.AddModelError(string.Empty, ex.Message);
            ViewBag.Categories = await _assets.ListAssetCategoriesAsync(_companyContext.CompanyId.Value, cancellationToken);
            ViewBag.Suppliers = await _masterData.ListSuppliersAsync(_companyContext.CompanyId.Value, cancellationToken);
            ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId.Value, cancellationToken);
            return View(model);
        }
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // A null result, meaning no asset with this id, gives a 404.
        var data = await _assets.GetAssetWithHistoryAsync(id, cancellationToken);
        if (data is null) return NotFound();

        var ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId.Value, cancellationToken);
        // Only Bank-type ledgers, sorted by name, are placed in ViewBag.BankLedgers for the page's
        // forms.
        ViewBag.BankLedgers = ledgers.Where(l => l.LedgerType == LedgerType.Bank).OrderBy(l => l.Name).ToList();

        return View(data);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Capitalize(long id, CapitalizeAssetViewModel model, CancellationToken cancellationToken)
    {
        // Capitalization posts into the selected financial year, so without one the service is
        // never called and the user returns to Details with an error.
        if (!_companyContext.FinancialYearId.HasValue) { TempData["Error"] = "Select a financial year first."; return RedirectToAction(nameof(Details), new { id }); }

        try
        {
            // The request joins the form's date and value with the context's financial year; the
            // client IP passes as null when the connection has no remote address.
            await _assets.CapitalizeAssetAsync(id, new CapitalizeAssetRequest(model.CapitalizationDate, _companyContext.FinancialYearId.Value, model.CapitalizedValue), _currentUser.UserId!.Value, HttpContext.Connection.RemoteIpAddress?.ToString(), cancellationToken);
            TempData["Success"] = "Asset capitalized.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Depreciate(long id, RunDepreciationViewModel model, CancellationToken cancellationToken)
    {
        // Depreciation also posts into a financial year, so the same check guards it.
        if (!_companyContext.FinancialYearId.HasValue) { TempData["Error"] = "Select a financial year first."; return RedirectToAction(nameof(Details), new { id }); }

        try
        {
            var result = await _assets.RunDepreciationAsync(id, new RunDepreciationRequest(model.PeriodStart, model.PeriodEnd, _companyContext.FinancialYearId.Value), _currentUser.UserId!.Value, HttpContext.Connection.RemoteIpAddress?.ToString(), cancellationToken);
            // N2 formats the posted amount with two decimals and group separators, so 1234.5 shows
            // as 1,234.50 under an English culture.
            TempData["Success"] = $"Depreciation posted: {result.Depreciation:N2}.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Transfer(long id, TransferAssetViewModel model, CancellationToken cancellationToken)
    {
        // Transfer needs no financial year, passes null as the request's second argument, and
        // sends no client IP, unlike the posting actions.
        try
        {
            await _assets.TransferAssetAsync(id, new TransferAssetRequest(model.TransferDate, null, model.ToLocation, model.Reason), _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Asset transferred.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Dispose(long id, DisposeAssetViewModel model, CancellationToken cancellationToken)
    {
        // Disposal posts its gain or loss into a financial year, so one must be selected.
        if (!_companyContext.FinancialYearId.HasValue) { TempData["Error"] = "Select a financial year first."; return RedirectToAction(nameof(Details), new { id }); }

        try
        {
            // The request bundles the disposal date, type, sale proceeds, financial year, receipt
            // ledger and reason; the returned GainLoss is shown with two decimals.
            var result = await _assets.DisposeAssetAsync(id, new DisposeAssetRequest(model.DisposalDate, model.DisposalType, model.SaleProceeds, _companyContext.FinancialYearId.Value, model.ReceiptLedgerId, model.Reason), _currentUser.UserId!.Value, HttpContext.Connection.RemoteIpAddress?.ToString(), cancellationToken);
            TempData["Success"] = $"Disposed. Gain/loss: {result.GainLoss:N2}.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        // Whatever the outcome, the user returns to Details, where TempData carries the success or
        // error message.
        return RedirectToAction(nameof(Details), new { id });
    }
}
