/*
 * Manages companies: listing and creating them, editing a company's settings, uploading its logo,
 * and switching the active company for the session. Create and Settings follow post-redirect-get
 * and send success text through TempData, while failed validation redisplays the form with the
 * submitted model. Both Settings actions fill ViewBag lists through
 * PopulateSettingsDropdownsAsync, because ViewBag data does not survive between requests. Switch
 * writes the CompanyId session value and is the one action here without the company.manage policy.
 */
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;

namespace RenreRa.Web.Controllers;

public sealed class CompanyController : Controller
{
    private readonly ICompanySetupService _companySetup;
    private readonly IMasterDataService _masters;
    private readonly ICurrentUser _currentUser;

    public CompanyController(ICompanySetupService companySetup, IMasterDataService masters, ICurrentUser currentUser)
    {
        _companySetup = companySetup;
        _masters = masters;
        _currentUser = currentUser;
    }

    [Authorize(Policy = "permission:company.manage")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Lists every company the setup service returns, not only the one in the session; other
        // controllers redirect here when no company is selected.
        var companies = await _companySetup.ListCompaniesAsync(cancellationToken);
        return View(companies);
    }

    [HttpGet]
    [Authorize(Policy = "permission:company.manage")]
    public IActionResult Create() => View(new CreateCompanyViewModel());

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateCompanyViewModel model, CancellationToken cancellationToken)
    {
        // Invalid input returns the same model so field errors and typed values are shown again,
        // and nothing is saved.
        if (!ModelState.IsValid)
            return View(model);

        // The current user's id goes to the service alongside the request. Any exception from it
        // is not caught here and propagates.
        await _companySetup.CreateCompanyAsync(new CreateCompanyRequest
        {
            Name = model.Name,
            LegalName = model.LegalName,
            Gstin = model.Gstin,
            Pan = model.Pan,
            State = model.State,
            StateCode = model.StateCode,
            City = model.City,
            Address = model.Address,
            Pincode = model.Pincode
        }, _currentUser.UserId, cancellationToken);

        TempData["Success"] = $"Company \"{model.Name}\" created.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    [Authorize(Policy = "permission:company.manage")]
    public async Task<IActionResult> Settings(long id, CancellationToken cancellationToken)
    {
        // Settings load first, and then the ledger, godown and customer lookup lists for the same
        // id are fetched for the dropdowns.
        var settings = await _companySetup.GetCompanySettingsAsync(id, cancellationToken);
        await PopulateSettingsDropdownsAsync(id, cancellationToken);
        // LogoPath is copied for display only. The update request in the POST action has no logo
        // field, so the logo changes only through the Logo action.
        return View(new CompanySettingsViewModel
        {
            Id = settings.Id,
            Name = settings.Name,
            LegalName = settings.LegalName,
            Gstin = settings.Gstin,
            Pan = settings.Pan,
            Phone = settings.Phone,
            Email = settings.Email,
            Address = settings.Address,
            City = settings.City,
            State = settings.State,
            StateCode = settings.StateCode,
            Pincode = settings.Pincode,
            LogoPath = settings.LogoPath,
            InvoiceTerms = settings.InvoiceTerms,
            InvoiceFooterNote = settings.InvoiceFooterNote,
            RetainedEarningsLedgerId = settings.RetainedEarningsLedgerId,
            AssetDisposalLedgerId = settings.AssetDisposalLedgerId,
            MigrationOpeningBalanceLedgerId = settings.MigrationOpeningBalanceLedgerId,
            DefaultCustomerLedgerId = settings.DefaultCustomerLedgerId,
            SalesLedgerId = settings.SalesLedgerId,
            PurchaseLedgerId = settings.PurchaseLedgerId,
            OutputCgstLedgerId = settings.OutputCgstLedgerId,
            OutputSgstLedgerId = settings.OutputSgstLedgerId,
            OutputIgstLedgerId = settings.OutputIgstLedgerId,
            InputCgstLedgerId = settings.InputCgstLedgerId,
            InputSgstLedgerId = settings.InputSgstLedgerId,
            InputIgstLedgerId = settings.InputIgstLedgerId,
            RoundOffLedgerId = settings.RoundOffLedgerId,
            DefaultGodownId = settings.DefaultGodownId,
            InventoryLedgerId = settings.InventoryLedgerId,
            CogsLedgerId = settings.CogsLedgerId,
            PdcReceivableLedgerId = settings.PdcReceivableLedgerId,
            PdcPayableLedgerId = settings.PdcPayableLedgerId,
            TdsPayableLedgerId = settings.TdsPayableLedgerId,
            TcsPayableLedgerId = settings.TcsPayableLedgerId,
            BankChargesLedgerId = settings.BankChargesLedgerId,
            NegativeStockPolicy = settings.NegativeStockPolicy,
            StockValuationMethod = settings.StockValuationMethod,
            CreditLimitPolicy = settings.CreditLimitPolicy
        });
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Settings(CompanySettingsViewModel model, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            // The ViewBag lists from the GET are gone on a post, so they are reloaded before the
            // invalid form is redisplayed.
            await PopulateSettingsDropdownsAsync(model.Id, cancellationToken);
            return View(model);
        }

        // Every posted field, including all ledger and godown ids and the three policies, is
        // copied into the request, so the service receives the full set each time.
        await _companySetup.UpdateCompanySettingsAsync(model.Id, new UpdateCompanySettingsRequest
        {
            Name = model.Name,
            LegalName = model.LegalName,
            Gstin = model.Gstin,
            Pan = model.Pan,
            Phone = model.Phone,
            Email = model.Email,
            Address = model.Address,
            City = model.City,
            State = model.State,
            StateCode = model.StateCode,
            Pincode = model.Pincode,
            InvoiceTerms = model.InvoiceTerms,
            InvoiceFooterNote = model.InvoiceFooterNote,
            RetainedEarningsLedgerId = model.RetainedEarningsLedgerId,
            AssetDisposalLedgerId = model.AssetDisposalLedgerId,
            MigrationOpeningBalanceLedgerId = model.MigrationOpeningBalanceLedgerId,
            DefaultCustomerLedgerId = model.DefaultCustomerLedgerId,
            SalesLedgerId = model.SalesLedgerId,
            PurchaseLedgerId = model.PurchaseLedgerId,
            OutputCgstLedgerId = model.OutputCgstLedgerId,
            OutputSgstLedgerId = model.OutputSgstLedgerId,
            OutputIgstLedgerId = model.OutputIgstLedgerId,
            InputCgstLedgerId = model.InputCgstLedgerId,
            InputSgstLedgerId = model.InputSgstLedgerId,
            InputIgstLedgerId = model.InputIgstLedgerId,
            RoundOffLedgerId = model.RoundOffLedgerId,
            DefaultGodownId = model.DefaultGodownId,
            InventoryLedgerId = model.InventoryLedgerId,
            CogsLedgerId = model.CogsLedgerId,
            PdcReceivableLedgerId = model.PdcReceivableLedgerId,
            PdcPayableLedgerId = model.PdcPayableLedgerId,
            TdsPayableLedgerId = model.TdsPayableLedgerId,
            TcsPayableLedgerId = model.TcsPayableLedgerId,
            BankChargesLedgerId = model.BankChargesLedgerId,
            NegativeStockPolicy = model.NegativeStockPolicy,
            StockValuationMethod = model.StockValuationMethod,
            CreditLimitPolicy = model.CreditLimitPolicy
        }, cancellationToken);

        TempData["Success"] = "Company settings updated.";
        // Redirects back to the same company's settings page so a refresh does not resubmit the
        // form.
        return RedirectToAction(nameof(Settings), new { id = model.Id });
    }

    [HttpPost]
    [Authorize(Policy = "permission:company.manage")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logo(UploadCompanyLogoViewModel model, CancellationToken cancellationToken)
    {
        var file = model.Logo;
        // A missing file and a zero-length upload are treated alike: the service is not called,
        // and only an error message appears on the settings page.
        if (file is null || file.Length <= 0)
        {
            TempData["Error"] = "Choose a logo file to upload.";
            return RedirectToAction(nameof(Settings), new { id = model.CompanyId });
        }

        try
        {
            // await using disposes the upload stream once the service call finishes, whether it
            // succeeds or throws.
            await using var stream = model.Logo.OpenReadStream();
            await _companySetup.UploadCompanyLogoAsync(
                model.CompanyId,
                stream,
                model.Logo.FileName,
                model.Logo.ContentType,
                model.Logo.Length,
                cancellationToken);
            TempData["Success"] = "Logo uploaded.";
        }
        catch (AccountingException ex)
        {
            // Only an AccountingException becomes a user message; any other exception propagates
            // and skips the redirect below.
            TempData["Error"] = ex.Message;
        }

        // Success and failure both end on the settings page, with the outcome carried in TempData.
        return RedirectToAction(nameof(Settings), new { id = model.CompanyId });
    }

    /// <summary>
    /// Fills ViewBag.Ledgers, ViewBag.Godowns and ViewBag.Customers for one company, awaiting each
    /// call in turn. Both Settings actions call it before rendering the form.
    /// </summary>
    private async Task PopulateSettingsDropdownsAsync(long companyId, CancellationToken cancellationToken)
    {
        ViewBag.Ledgers = await _companySetup.ListLedgersAsync(companyId, cancellationToken);
        ViewBag.Godowns = await _masters.ListGodownsAsync(companyId, cancellationToken);
        ViewBag.Customers = await _masters.ListCustomersAsync(companyId, cancellationToken);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Switch(long companyId, string? returnUrl)
    {
        // The id is stored as a string under CompanyId and is not checked against the company list
        // here.
        HttpContext.Session.SetString("CompanyId", companyId.ToString());
        // The stored financial year is removed so that a year chosen under the previous company
        // does not stay in the session.
        HttpContext.Session.Remove("FinancialYearId");

        // Only a non-empty local returnUrl is followed. Anything else, including an absolute URL
        // to another host, falls back to the home page.
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            return Redirect(returnUrl);

        return RedirectToAction("Index", "Home");
    }
}
