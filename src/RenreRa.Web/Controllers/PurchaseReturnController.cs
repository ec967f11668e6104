/*
 * Handles purchase returns in the web UI: listing them for the selected company and financial
 * year, entering a new one against a posted purchase invoice, then posting or cancelling it. The
 * create form is built from `CreatePurchaseReturnViewModel` and turned into a
 * `CreatePurchaseReturnRequest` for `IPurchaseReturnService`, which saves it as a draft. Posting
 * and cancelling happen as separate actions afterwards. Every action that reads the company
 * context first checks that a company and a financial year are selected, or sends the user to pick
 * them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// The policy covers every action here, so even listing and viewing returns needs this permission.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class PurchaseReturnController : Controller
{
    private readonly IPurchaseReturnService _returns;
    private readonly IPurchaseInvoiceService _purchase;
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    private readonly WorkingDateContext _workingDate;

    /// <summary>
    /// The create form always shows at least this many line rows, so the user has empty rows to
    /// fill in.
    /// </summary>
    private const int BlankLineRows = 4;

    public PurchaseReturnController(
        IPurchaseReturnService returns,
        IPurchaseInvoiceService purchase,
        IMasterDataService masters,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        _returns = returns;
        _purchase = purchase;
        _masters = masters;
        _companyContext = companyContext;
        _currentUser = currentUser;
        _workingDate = workingDate;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var returns = await _returns.ListPurchaseReturnsAsync(
            _companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, null, cancellationToken);
        return View(returns);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);

        var model = new CreatePurchaseReturnViewModel { ReturnDate = _workingDate.Today };
        for (var i = 0; i < BlankLineRows; i++)
        {
            model.Lines.Add(new ReturnLineRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreatePurchaseReturnViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // A row counts only if it has an item and a quantity above zero; for example, four rows
        // with one filled give one request line. A null quantity fails the `> 0` test, so such
        // rows are dropped.
        var usableLines = model.Lines.Where(l => l.ItemId.HasValue && l.Qty > 0).ToList();
        if (usableLines.Count == 0)
        {
            // Adding this error makes `ModelState` invalid, so the service is not called and the
            // form is shown again.
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                var request = new Application.DTOs.Returns.CreatePurchaseReturnRequest
                {
                    CompanyId = _companyContext.CompanyId.Value,
                    FinancialYearId = _companyContext.FinancialYearId.Value,
                    OriginalInvoiceId = model.OriginalInvoiceId,
                    ReturnDate = model.ReturnDate,
                    Reason = model.Reason,
                    GodownId = model.GodownId,
                    Lines = usableLines.Select(l => new Application.DTOs.Returns.ReturnLineInput
                    {
                        ItemId = l.ItemId!.Value,
                        Qty = l.Qty ?? 0
                    }).ToList()
                };

                // This assumes the signed-in user has an ID. The new draft's ID is used for the
                // redirect, so a browser refresh does not submit the form again.
                var result = await _returns.CreatePurchaseReturnAsync(request, _currentUser.UserId!.Value, cancellationToken);

                TempData["Success"] = "Purchase return created as a draft.";
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // `ViewBag` data does not carry over between requests, so the lists are loaded again
        // before the form is redisplayed.
        await PopulateDropdownsAsync(cancellationToken);
        // All submitted rows are kept, including blank ones; blank rows are added only to reach
        // the minimum, so two submitted rows become four.
        while (model.Lines.Count < BlankLineRows)
        {
            model.Lines.Add(new ReturnLineRowViewModel());
        }
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var ret = await _returns.GetPurchaseReturnWithItemsAsync(id, cancellationToken);
        // An unknown ID returns 404 instead of an empty page.
        if (ret is null)
        {
            return NotFound();
        }
        return View(ret);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        try
        {
            await _returns.PostPurchaseReturnAsync(id, _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Purchase return posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        // The user returns to the details page whether or not posting succeeded.
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The cancellation reason typed by the user is passed to the service as given.
            await _returns.CancelPurchaseReturnAsync(model.Id, _currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Purchase return cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// The `!` operators rely on the caller having already checked the company context. Only
    /// invoices with status "posted" are offered as the original invoice for a return.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        ViewBag.PostedInvoices = await _purchase.ListPurchaseInvoicesAsync(
            _companyContext.CompanyId!.Value, _companyContext.FinancialYearId!.Value, "posted", cancellationToken);

        ViewBag.Items = await _masters.ListItemsAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Godowns = await _masters.ListGodownsAsync(_companyContext.CompanyId!.Value, cancellationToken);
    }
}
