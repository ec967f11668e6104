/*
 * Serves the pages that list, draft, post and cancel sales returns raised against sales invoices,
 * and leaves the bookkeeping to the return service. Each company-scoped action reads the selected
 * company and financial year from the shared CompanyContext. If either is missing, the action
 * sends the user back to company selection. Creating takes two requests: the GET builds a form
 * with blank item rows and dropdown lists, and the POST drops empty rows, saves a draft and
 * redirects to Details, where Post and Cancel act on it. An AccountingException from the service
 * becomes a form error or a TempData message.
 */
using RenreRa.Application.DTOs.Returns;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:voucher.create")]
public sealed class SalesReturnController : Controller
{
    private readonly ISalesReturnService _returns;
    private readonly ISalesInvoiceService _sales;
    private readonly IMasterDataService _masters;
    /// <summary>
    /// Holds the selected company and financial year, which every Create action and
    /// PopulateDropdownsAsync read.
    /// </summary>
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    private readonly WorkingDateContext _workingDate;

    // Number of blank item lines rendered on the create page.
    private const int BlankLineRows = 4;

    public SalesReturnController(
        ISalesReturnService returns,
        ISalesInvoiceService sales,
        IMasterDataService masters,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        _returns = returns;
        _sales = sales;
        _masters = masters;
        _companyContext = companyContext;
        _currentUser = currentUser;
        _workingDate = workingDate;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Both ids are needed because returns are scoped to one company's financial year. The
        // message goes in TempData so it survives the redirect.
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Passes no status filter, so the list is not narrowed by status.
        var returns = await _returns.ListSalesReturnsAsync(
            _companyContext.CompanyId.Value,
            _companyContext.FinancialYearId.Value,
            status: null,
            cancellationToken);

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

        // Loads the invoices, items and godowns that the form's dropdowns bind to.
        await PopulateDropdownsAsync(cancellationToken);

        var model = new CreateSalesReturnViewModel { ReturnDate = _workingDate.Today };
        // Starts the form with BlankLineRows empty item lines; the return date defaults to the
        // working date.
        for (var i = 0; i < BlankLineRows; i++)
        {
            model.Lines.Add(new ReturnLineRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateSalesReturnViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Keeps rows that have an item and a quantity above zero. A null Qty compares false, so
        // untouched rows drop out. For example, rows (item A, 2), (item B, 0), (no item, 5) and an
        // empty row leave only the first.
        var populatedLines = model.Lines
            .Where(l => l.ItemId is not null && l.Qty > 0m)
            .ToList();

        // A model-level error makes ModelState invalid, so a form with no usable line never
        // reaches the service.
        if (populatedLines.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // The current user id is assumed non-null. The service returns the new draft, and
                // its Id drives the redirect. Qty ?? 0 cannot give zero here because the filter
                // already removed null quantities.
                var result = await _returns.CreateSalesReturnAsync(
                    new CreateSalesReturnRequest
                    {
                        CompanyId = _companyContext.CompanyId.Value,
                        FinancialYearId = _companyContext.FinancialYearId.Value,
                        OriginalInvoiceId = model.OriginalInvoiceId,
                        ReturnDate = model.ReturnDate,
                        Reason = model.Reason,
                        GodownId = model.GodownId,
                        Lines = populatedLines.Select(l => new ReturnLineInput
                        {
                            ItemId = l.ItemId!.Value,
                            Qty = l.Qty ?? 0
                        }).ToList()
                    },
                    _currentUser.UserId!.Value,
                    cancellationToken);

                TempData["Success"] = "Sales return created as a draft.";
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                // Only AccountingException is shown as a form error; any other exception
                // propagates.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag does not carry over between requests, so the dropdowns are reloaded before the
        // form is shown again.
        await PopulateDropdownsAsync(cancellationToken);
        // Submitted rows, blank ones included, are kept. Rows are added only until there are four,
        // so a form posted with five rows gets none.
        while (model.Lines.Count < BlankLineRows)
        {
            model.Lines.Add(new ReturnLineRowViewModel());
        }
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var return_ = await _returns.GetSalesReturnWithItemsAsync(id, cancellationToken);
        // A missing return yields 404 rather than an empty page.
        if (return_ is null)
        {
            return NotFound();
        }

        return View(return_);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Whatever the outcome, the action redirects back to Details with the message in
            // TempData, so refreshing the page does not resubmit the post.
            await _returns.PostSalesReturnAsync(id, _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Sales return posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // CancelInvoiceViewModel supplies the return's Id and the cancellation Reason.
            await _returns.CancelSalesReturnAsync(model.Id, _currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Sales return cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// Dereferences CompanyId and FinancialYearId with the null-forgiving operator, so call it only
    /// after the context checks, as both Create actions do.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // Filters the invoice list by the status "posted".
        ViewBag.PostedInvoices = await _sales.ListSalesInvoicesAsync(
            _companyContext.CompanyId!.Value,
            _companyContext.FinancialYearId!.Value,
            "posted",
            cancellationToken);
        ViewBag.Items = await _masters.ListItemsAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Godowns = await _masters.ListGodownsAsync(_companyContext.CompanyId!.Value, cancellationToken);
    }
}
