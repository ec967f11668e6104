/*
 * Handles purchase invoices: listing them, a create form built from item line rows, a details
 * page, and posting or cancelling an invoice through IPurchaseInvoiceService. Index and both
 * Create actions first require a company and financial year in CompanyContext and otherwise
 * redirect to company selection. Create turns the filled form rows into a
 * CreatePurchaseInvoiceRequest. When an AccountingException is thrown, its message becomes a form
 * error and the page is rendered again with the user's input. Post and Cancel always redirect back
 * to Details and report the outcome through TempData, because there is no form to render again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// The policy covers every action here, including Index, Details and Cancel, not only the create
/// actions.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class PurchaseInvoiceController : Controller
{
    private readonly IPurchaseInvoiceService _purchase;
    private readonly IMasterDataService _masters;
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    private readonly WorkingDateContext _workingDate;
    /// <summary>
    /// The GET form starts with six empty rows, and the POST re-render pads back up to six; a
    /// longer submitted list is never trimmed.
    /// </summary>
    private const int BlankLineRows = 6;

    public PurchaseInvoiceController(
        IPurchaseInvoiceService purchase,
        IMasterDataService masters,
        ICompanySetupService companySetup,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        _purchase = purchase;
        _masters = masters;
        _companySetup = companySetup;
        _companyContext = companyContext;
        _currentUser = currentUser;
        _workingDate = workingDate;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Both ids feed the service call below, where .Value would throw if either were missing.
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var invoices = await _purchase.ListPurchaseInvoicesAsync(
            _companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, null, cancellationToken);
        return View(invoices);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);
        // The invoice date defaults to the working date from WorkingDateContext, not the system
        // clock.
        var model = new CreatePurchaseInvoiceViewModel { InvoiceDate = _workingDate.Today };
        for (int i = 0; i < BlankLineRows; i++)
            model.Lines.Add(new InvoiceLineRowViewModel());
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreatePurchaseInvoiceViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // A row is dropped unless it has an item and a positive quantity; a null Qty compares as
        // false. So six submitted rows with two filled give two lines, and the blank padding rows
        // never reach the service.
        var filledLines = model.Lines.Where(l => l.ItemId.HasValue && l.Qty > 0).ToList();
        if (filledLines.Count == 0)
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");

        // The check covers binding and validation errors together with the empty-lines error added
        // above.
        if (ModelState.IsValid)
        {
            try
            {
                var request = new CreatePurchaseInvoiceRequest
                {
                    CompanyId = _companyContext.CompanyId.Value,
                    FinancialYearId = _companyContext.FinancialYearId.Value,
                    InvoiceDate = model.InvoiceDate,
                    SupplierLedgerId = model.SupplierLedgerId,
                    SupplierInvoiceNumber = model.SupplierInvoiceNumber,
                    GodownId = model.GodownId,
                    PaymentTermId = model.PaymentTermId,
                    Narration = model.Narration,
                    Lines = filledLines.Select(l => new InvoiceLineInput
                    {
                        ItemId = l.ItemId!.Value,
                        Qty = l.Qty ?? 0,
                        Rate = l.Rate ?? 0,
                        DiscountAmount = l.DiscountAmount ?? 0
                    }).ToList()
                };

                // UserId.Value throws if the current user has no id.
                var result = await _purchase.CreatePurchaseInvoiceAsync(request, _currentUser.UserId!.Value, cancellationToken);
                TempData["Success"] = "Purchase invoice created as a draft.";
                // Redirecting after a successful post shows the new invoice's details, so a
                // browser refresh does not submit it again.
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                // Service rule failures show as page-level errors; any other exception type
                // propagates.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag lasts for one request only, so the dropdown lists must be loaded again before
        // re-rendering.
        await PopulateDropdownsAsync(cancellationToken);
        while (model.Lines.Count < BlankLineRows)
            model.Lines.Add(new InvoiceLineRowViewModel());
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var invoice = await _purchase.GetPurchaseInvoiceWithItemsAsync(id, cancellationToken);
        if (invoice is null) return NotFound();

        // Payment ledgers are loaded only when the status equals the string "draft"; for any other
        // status ViewBag.PaymentLedgers stays unset.
        if (invoice.Invoice.Status == "draft")
            ViewBag.PaymentLedgers = await GetPaymentLedgersAsync(cancellationToken);

        return View(invoice);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(PostPurchaseInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // AmountPaid and PaymentLedgerId are passed through without checks here; the service
            // decides whether they are acceptable.
            await _purchase.PostPurchaseInvoiceAsync(
                model.Id,
                _currentUser.UserId!.Value,
                new PostPurchaseInvoiceOptions { AmountPaid = model.AmountPaid, PaymentLedgerId = model.PaymentLedgerId },
                cancellationToken);

            TempData["Success"] = "Purchase invoice posted.";
        }
        catch (AccountingException ex)
        {
            // The error travels through TempData because the redirect below discards ModelState.
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            await _purchase.CancelPurchaseInvoiceAsync(model.Id, _currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Purchase invoice cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    private async Task<IReadOnlyList<LedgerDto>> GetPaymentLedgersAsync(CancellationToken cancellationToken)
    {
        // Needs a company in CompanyContext; Details does no check of its own before calling this.
        var all = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
        // Only Bank and Cash ledgers are kept as payment sources.
        return all.Where(l => l.LedgerType is LedgerType.Bank or LedgerType.Cash).ToList();
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // The four lists are loaded one after another, each scoped to the current company.
        var companyId = _companyContext.CompanyId!.Value;
        ViewBag.Suppliers = await _masters.ListSuppliersAsync(companyId, cancellationToken);
        ViewBag.Items = await _masters.ListItemsAsync(companyId, cancellationToken);
        ViewBag.Godowns = await _masters.ListGodownsAsync(companyId, cancellationToken);
        ViewBag.PaymentTerms = await _masters.ListPaymentTermsAsync(companyId, cancellationToken);
    }
}
