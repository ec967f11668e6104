/*
 * Runs the draft-then-post lifecycle for godown-to-godown transfers. Index lists the transfers for
 * the selected company and financial year. The two Create actions show a form and submit it.
 * Details loads one transfer with its items, and Post and Cancel act on a transfer and then
 * redirect back to Details. Company and financial year are read from CompanyContext. Index and
 * both Create actions send the user to the company page when either is unset, but Details, Post
 * and Cancel do not check them. Business failures arrive as AccountingException and are shown to
 * the user as model errors or TempData messages instead of propagating.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Inventory;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Godown-to-godown stock transfers. Company-scoped and permission-gated;
/// transfers are created as drafts and then posted or cancelled.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class StockTransferController(
    IStockTransferService transfers,
    IMasterDataService masters,
    CompanyContext companyContext,
    ICurrentUser currentUser,
    WorkingDateContext workingDate) : Controller
{
	/// <summary>
	/// Number of empty line rows a new form starts with. A redisplayed form is padded back up to
	/// this count, so a post with 2 rows comes back with 4 blank rows added.
	/// </summary>
	private const int BlankLineRows = 6;

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var list = await transfers.ListStockTransfersAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, null, cancellationToken);
        return View(list);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);
        // The date field starts at the working date held in WorkingDateContext.
        var model = new CreateStockTransferViewModel { TransferDate = workingDate.Today };
        for (var i = 0; i < BlankLineRows; i++)
        {
            model.Lines.Add(new TransferLineRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateStockTransferViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Rows with no item, or with a quantity that is null, zero or negative, are dropped
        // without an error, so blank padding rows never reach the service. For example, rows (item
        // 5, qty 3), (no item, qty 2) and (item 7, qty 0) leave only the first.
        var lines = model.Lines
            .Where(l => l.ItemId is { } && l.Qty > 0)
            .ToList();

        if (lines.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");
        }

        // The != 0 test lets two unselected godowns, both 0, pass this check. Any other equal
        // pair, such as 4 and 4, is rejected.
        if (model.FromGodownId == model.ToGodownId && model.FromGodownId != 0)
        {
            ModelState.AddModelError(string.Empty, "Source and destination godown must be different.");
        }

        // Both checks above write into ModelState, so the service is called only when model
        // binding validation and these two rules all pass.
        if (ModelState.IsValid)
        {
            try
            {
                // Only the filtered rows are sent. Qty ?? 0 never yields 0 here, because the
                // filter already required a positive quantity.
                var result = await transfers.CreateStockTransferAsync(
                    new CreateStockTransferRequest
                    {
                        CompanyId = companyContext.CompanyId.Value,
                        FinancialYearId = companyContext.FinancialYearId.Value,
                        TransferDate = model.TransferDate,
                        FromGodownId = model.FromGodownId,
                        ToGodownId = model.ToGodownId,
                        Narration = model.Narration,
                        Lines = lines.Select(l => new TransferLineInput
                        {
                            ItemId = l.ItemId!.Value,
                            Qty = l.Qty ?? 0
                        }).ToList()
                    },
                    currentUser.UserId!.Value, cancellationToken);

                TempData["Success"] = "Stock transfer created as a draft.";
                // Redirects to the new draft's Details page, so refreshing the browser does not
                // resubmit the form.
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                // A rule the service rejects becomes a form-level error, and the form is shown
                // again with the user's input.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // Dropdown data lives in ViewBag and is not posted back, so it has to be reloaded before
        // any redisplay.
        await PopulateDropdownsAsync(cancellationToken);
        // Only pads when fewer than six rows came back. Longer submissions keep all their rows,
        // including blank ones.
        while (model.Lines.Count < BlankLineRows)
        {
            model.Lines.Add(new TransferLineRowViewModel());
        }

        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        // Looks the transfer up by id alone; the selected company is not consulted here.
        var transfer = await transfers.GetStockTransferWithItemsAsync(id, cancellationToken);
        if (transfer is null)
        {
            return NotFound();
        }

        return View(transfer);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Whatever the outcome, the user lands on Details. The success message or the
            // service's error message is carried across the redirect in TempData.
            await transfers.PostStockTransferAsync(id, currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Stock transfer posted.";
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
            // CancelInvoiceViewModel supplies the id and the cancellation reason, which is passed
            // to the service along with the acting user's id.
            await transfers.CancelStockTransferAsync(
                model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Stock transfer cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // Dereferences CompanyId with !, so this relies on every caller having already confirmed
        // that a company is selected.
        ViewBag.Items = await masters.ListItemsAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Godowns = await masters.ListGodownsAsync(companyContext.CompanyId.Value, cancellationToken);
    }
}
