/*
 * Serves the pages that list, draft, post and cancel stock adjustments for a godown. It follows
 * the same request flow as the sales return pages, but each line also carries a direction and a
 * rate. Each company-scoped action first checks CompanyContext for a selected company and
 * financial year. Creating is a GET that builds a form with six blank rows and item and godown
 * dropdowns. The POST then drops empty rows, saves a draft and redirects to Details, where Post
 * and Cancel act on it. An AccountingException from the service is shown to the user rather than
 * thrown.
 */
using RenreRa.Application.DTOs.Inventory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace RenreRa.Web.Controllers;

/// <summary>
/// The same voucher.create policy guards every action, including the list and details pages.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class StockAdjustmentController : Controller
{
    private readonly IStockAdjustmentService _adjustments;
    private readonly IMasterDataService _masters;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Gives today's working date as the default adjustment date.
    /// </summary>
    private readonly WorkingDateContext _workingDate;

    // Number of blank item lines rendered on the create page.
    private const int BlankLineRows = 6;

    public StockAdjustmentController(
        IStockAdjustmentService adjustments,
        IMasterDataService masters,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        _adjustments = adjustments;
        _masters = masters;
        _companyContext = companyContext;
        _currentUser = currentUser;
        _workingDate = workingDate;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // A missing company or year sends the user to company selection with the message in
        // TempData.
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Passes no status filter, so drafts and finished adjustments are listed together.
        var adjustments = await _adjustments.ListStockAdjustmentsAsync(
            _companyContext.CompanyId.Value,
            _companyContext.FinancialYearId.Value,
            status: null,
            cancellationToken);

        return View(adjustments);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Requires the context check above, because PopulateDropdownsAsync reads the ids with the
        // null-forgiving operator.
        await PopulateDropdownsAsync(cancellationToken);

        var model = new CreateStockAdjustmentViewModel { AdjustmentDate = _workingDate.Today };
        for (var i = 0; i < BlankLineRows; i++)
        {
            model.Lines.Add(new AdjustmentLineRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateStockAdjustmentViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Only rows with an item and a positive quantity count; a null Qty fails the comparison.
        // For example, rows (item A, 3, in), (item B, null) and four empty rows yield one line.
        var populatedLines = model.Lines
            .Where(l => l.ItemId is not null && l.Qty > 0m)
            .ToList();

        // This error invalidates ModelState, so the service is not called for an empty form.
        if (populatedLines.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // Direction and Rate are passed as the user entered them; only Qty is coerced, and
                // the filter means it is never null here. The user id is assumed present.
                var result = await _adjustments.CreateStockAdjustmentAsync(
                    new CreateStockAdjustmentRequest
                    {
                        CompanyId = _companyContext.CompanyId.Value,
                        FinancialYearId = _companyContext.FinancialYearId.Value,
                        AdjustmentDate = model.AdjustmentDate,
                        GodownId = model.GodownId,
                        Reason = model.Reason,
                        Lines = populatedLines.Select(l => new AdjustmentLineInput
                        {
                            ItemId = l.ItemId!.Value,
                            Qty = l.Qty ?? 0,
                            Direction = l.Direction,
                            Rate = l.Rate
                        }).ToList()
                    },
                    _currentUser.UserId!.Value,
                    cancellationToken);

                TempData["Success"] = "Stock adjustment created as a draft.";
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                // A failure keeps the user on the form with the entered rows and shows the
                // service's message.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The dropdowns are reloaded because ViewBag values do not persist to the next request.
        await PopulateDropdownsAsync(cancellationToken);
        // Pads the rows up to six without removing any; a submission with six or more rows stays
        // as it is.
        while (model.Lines.Count < BlankLineRows)
        {
            model.Lines.Add(new AdjustmentLineRowViewModel());
        }
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var adjustment = await _adjustments.GetStockAdjustmentWithItemsAsync(id, cancellationToken);
        // Returns 404 when no adjustment has this id.
        if (adjustment is null)
        {
            return NotFound();
        }

        return View(adjustment);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Posting an existing draft redirects back to Details whether it succeeds or fails,
            // and TempData carries the outcome.
            await _adjustments.PostStockAdjustmentAsync(id, _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Stock adjustment posted.";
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
            // Reuses CancelInvoiceViewModel for the adjustment's Id and the cancellation Reason.
            await _adjustments.CancelStockAdjustmentAsync(model.Id, _currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Stock adjustment cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// Unlike the sales return form, it loads no invoices, only items and godowns for the current
    /// company.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        ViewBag.Items = await _masters.ListItemsAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Godowns = await _masters.ListGodownsAsync(_companyContext.CompanyId!.Value, cancellationToken);
    }
}
