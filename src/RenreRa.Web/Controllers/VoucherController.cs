/*
 * Handles listing, entering, posting and cancelling vouchers for the company and financial year
 * held in CompanyContext. Index and both Create actions first require both ids and otherwise
 * redirect to company selection. Create builds a request from the filled-in rows, saves it through
 * IVoucherService, optionally posts it in a second call, then redirects to Details. Outcomes of
 * creating, posting and cancelling are reported through TempData so that they survive the
 * redirect.
 */
namespace RenreRa.Web.Controllers;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

/// <summary>
/// The class-level policy covers every action here, so viewing, posting and cancelling also require
/// the voucher.create permission.
/// </summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class VoucherController : Controller
{
    private readonly IVoucherService _vouchers;
    private readonly ICompanySetupService _companySetup;
    private readonly IMasterDataService _masterData;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    private readonly WorkingDateContext _workingDate;
    /// <summary>
    /// Sets the number of entry rows on a fresh form, and the minimum the form is padded back to
    /// when it is redisplayed.
    /// </summary>
    private const int BlankEntryRows = 8;

    public VoucherController(
        IVoucherService vouchers,
        ICompanySetupService companySetup,
        IMasterDataService masterData,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        _vouchers = vouchers;
        _companySetup = companySetup;
        _masterData = masterData;
        _companyContext = companyContext;
        _currentUser = currentUser;
        _workingDate = workingDate;
    }

    public async Task<IActionResult> Index(string? status, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Status is parsed case-insensitively into VoucherStatus; a null status passes no status
        // filter.
        var vouchers = await _companySetup.ListVouchersAsync(
            _companyContext.CompanyId.Value,
            _companyContext.FinancialYearId.Value,
            status is null ? null : Enum.Parse<VoucherStatus>(status, true),
            null,
            cancellationToken);
        // Passed back so the view can show which filter is active.
        ViewBag.StatusFilter = status;
        return View(vouchers);
    }

    [HttpGet]
    public async Task<IActionResult> Create(string? type, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);

        // An empty type falls back to JOURNAL, and any other value is upper-cased, so "payment"
        // becomes "PAYMENT"; the date comes from the working-date context rather than the system
        // clock.
        var model = new CreateVoucherViewModel
        {
            VoucherTypeCode = string.IsNullOrWhiteSpace(type) ? "JOURNAL" : type.ToUpperInvariant(),
            VoucherDate = _workingDate.Today,
        };
        for (var i = 0; i < BlankEntryRows; i++)
        {
            model.Entries.Add(new VoucherEntryRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateVoucherViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Keeps only rows with a ledger and a positive amount, so blank rows are dropped; for
        // example, eight rows with two filled become two entries. A null Amount fails the
        // comparison and is excluded.
        var populatedRows = model.Entries
            .Where(e => e.LedgerId.HasValue && e.Amount > 0m)
            .ToList();

        // Only the case with no usable rows is rejected here, even though the message asks for at
        // least two entries.
        if (populatedRows.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Add at least two entries (one debit, one credit) with an amount greater than zero.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                var request = new CreateVoucherRequest
                {
                    CompanyId = _companyContext.CompanyId.Value,
                    FinancialYearId = _companyContext.FinancialYearId.Value,
                    VoucherTypeCode = model.VoucherTypeCode,
                    VoucherDate = model.VoucherDate,
                    Narration = model.Narration,
                    ReferenceNumber = model.ReferenceNumber,
                    Entries = populatedRows.Select(e => new VoucherEntryInput
                    {
                        LedgerId = e.LedgerId!.Value,
                        EntryType = e.EntryType,
                        Amount = e.Amount ?? 0,
                        Narration = e.Narration,
                        CostCentreId = e.CostCentreId,
                    }).ToList(),
                };

                // Creation and posting are separate calls, so a voucher that saves but then fails
                // to post remains as a draft.
                var created = await _vouchers.CreateVoucherAsync(request, _currentUser.UserId!.Value, cancellationToken);

                // A posting failure does not redisplay the form; the user still goes to the new
                // voucher's Details page, with the error shown there.
                if (model.PostImmediately)
                {
                    try
                    {
                        await _vouchers.PostVoucherAsync(created.Id, _currentUser.UserId.Value, cancellationToken);
                        TempData["Success"] = "Voucher created and posted.";
                    }
                    catch (AccountingException ex)
                    {
                        TempData["Error"] = $"Voucher created as a draft but could not be posted: {ex.Message}";
                    }
                }
                else
                {
                    TempData["Success"] = "Voucher created as a draft.";
                }

                return RedirectToAction(nameof(Details), new { id = created.Id });
            }
            catch (AccountingException ex)
            {
                // A failure during creation keeps the user on the form and shows the exception
                // message as a model-level error.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag does not carry over between requests, so the dropdown lists are reloaded before
        // redisplaying. Rows are padded back up to eight, so three submitted rows get five blanks,
        // while more than eight are kept as they are.
        await PopulateDropdownsAsync(cancellationToken);
        while (model.Entries.Count < BlankEntryRows)
        {
            model.Entries.Add(new VoucherEntryRowViewModel());
        }
        return View(model);
    }

    /// <summary>
    /// Looks the voucher up by id alone, without checking the selected company or financial year;
    /// an unknown id returns 404.
    /// </summary>
    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var voucher = await _companySetup.GetVoucherWithEntriesAsync(id, cancellationToken);
        if (voucher is null)
        {
            return NotFound();
        }

        return View(voucher);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Whether posting succeeds or fails, the user is redirected back to Details, with the
            // outcome reported through TempData.
            await _vouchers.PostVoucherAsync(id, _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Voucher posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelVoucherViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The cancellation reason from the form is passed through to the service along with
            // the acting user's id.
            await _vouchers.CancelVoucherAsync(
                model.Id,
                _currentUser.UserId!.Value,
                model.Reason,
                cancellationToken);
            TempData["Success"] = "Voucher cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// Requires CompanyContext.CompanyId to be set, which every caller checks beforehand; the three
    /// lists are loaded one after another.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.VoucherTypes = await _companySetup.ListVoucherTypesAsync(_companyContext.CompanyId.Value, cancellationToken);
        ViewBag.CostCentres = await _masterData.ListCostCentresAsync(_companyContext.CompanyId.Value, cancellationToken);
    }
}
