/*
 * Lists ledgers and creates them through ICompanySetupService for the company in CompanyContext,
 * optionally setting an opening balance right after. The create form needs at least one account
 * group. PopulateAccountGroupsAsync loads the groups sorted by name into ViewBag and reports
 * whether any exist. The POST creates the ledger first to get its id. Only when a positive opening
 * amount was entered and a financial year is selected does it then record the opening balance
 * against that id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Masters;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Only users who satisfy the permission:company.manage policy reach any action here.
/// </summary>
[Authorize(Policy = "permission:company.manage")]
public sealed class LedgerController : Controller
{
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    /// <summary>
    /// Supplies the user id passed to CreateLedgerAsync.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public LedgerController(ICompanySetupService companySetup, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _companySetup = companySetup;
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

        var ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(ledgers);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // The form offers only existing account groups, so with none the user is sent to create
        // one first.
        var hasGroups = await PopulateAccountGroupsAsync(cancellationToken);
        if (!hasGroups)
        {
            TempData["Error"] = "Create an account group first.";
            return RedirectToAction("Index", "AccountGroup");
        }

        return View(new CreateLedgerViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateLedgerViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Create a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Invalid input returns at once, before any service call, with the group list reloaded for
        // the form.
        if (!ModelState.IsValid)
        {
            await PopulateAccountGroupsAsync(cancellationToken);
            return View(model);
        }

        // Declared outside the try so the id returned by CreateLedgerAsync is still in scope for
        // the opening-balance step.
        long ledgerId;
        try
        {
            ledgerId = await _companySetup.CreateLedgerAsync(
                _companyContext.CompanyId.Value,
                new CreateLedgerRequest
                {
                    AccountGroupId = model.AccountGroupId,
                    Code = model.Code,
                    Name = model.Name,
                    LedgerType = model.LedgerType,
                    Gstin = model.Gstin,
                    Pan = model.Pan,
                    State = model.State,
                    StateCode = model.StateCode,
                    City = model.City,
                    Address = model.Address,
                    Pincode = model.Pincode,
                    CreditLimit = model.CreditLimit,
                    CreditDays = model.CreditDays,
                    BankName = model.BankName,
                    BankAccountNo = model.BankAccountNo,
                    BankIfsc = model.BankIfsc,
                    BankBranch = model.BankBranch,
                    BankAccountType = model.BankAccountType,
                    IsDefaultBank = model.IsDefaultBank,
                },
                _currentUser.UserId,
                cancellationToken);
        }
        catch (AccountingException ex)
        {
            // No ledger was created on this path, so the opening-balance step is never reached.
            ModelState.AddModelError(string.Empty, ex.Message);
            await PopulateAccountGroupsAsync(cancellationToken);
            return View(model);
        }

        // `is > 0` is false for null, so a blank or zero amount skips this step. For example, 5000
        // with a financial year set records 5000 with OpeningType; 5000 with no year creates the
        // ledger without a balance and without a message. This call sits outside the try, so if it
        // throws, the ledger already exists.
        if (model.OpeningAmount is > 0 && _companyContext.FinancialYearId.HasValue)
        {
            await _companySetup.SetLedgerOpeningBalanceAsync(
                _companyContext.CompanyId.Value,
                _companyContext.FinancialYearId.Value,
                ledgerId,
                model.OpeningAmount.Value,
                model.OpeningType,
                cancellationToken);
        }

        // The success message appears even when the opening balance was skipped for lack of a
        // financial year.
        TempData["Success"] = $"Ledger \"{model.Name}\" created.";
        return RedirectToAction(nameof(Index));
    }

    private async Task<bool> PopulateAccountGroupsAsync(CancellationToken cancellationToken)
    {
        var groups = await _companySetup.ListAccountGroupsFlatAsync(_companyContext.CompanyId!.Value, cancellationToken);
        // The groups are sorted by name for the dropdown. The count is read from the unsorted
        // list, which has the same length.
        ViewBag.AccountGroups = groups.OrderBy(g => g.Name).ToList();
        return groups.Count > 0;
    }
}
