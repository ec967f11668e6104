/*
 * Handles creating budgets for the company and financial year chosen in CompanyContext, and shows
 * a budget-versus-actual report for them. Every action first checks that both ids are set, and
 * redirects to the company screen if either is missing. Only after that check do the private
 * helpers run, because they read CompanyId with the null-forgiving operator. The create form is
 * built from twelve month rows and three dropdown lists. On a failed save the dropdowns are filled
 * again, because ViewBag values do not survive from the GET request to the POST.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Budgets;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:company.manage")]
public sealed class BudgetController : Controller
{
    private readonly IBudgetService _budgets;
    private readonly ICompanySetupService _companySetup;
    private readonly IMasterDataService _masterData;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public BudgetController(IBudgetService budgets, ICompanySetupService companySetup, IMasterDataService masterData, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _budgets = budgets;
        _companySetup = companySetup;
        _masterData = masterData;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // fromDate and toDate are optional and go to the service as given; the filter view model
        // echoes them back so the form keeps the user's range.
        var rows = await _budgets.GetBudgetVsActualAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, fromDate, toDate, cancellationToken);
        ViewBag.Filter = new BudgetListFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    [HttpGet]
    public async Task<IActionResult> New(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        await PopulateDropdownsAsync(cancellationToken);
        // Each form row starts with only a month label; the user fills in the amounts.
        return View(new CreateBudgetViewModel { MonthlyAmounts = await MonthlyLabelsAsync(cancellationToken) });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> New(CreateBudgetViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Months whose Amount is null, zero or negative are dropped, so only positive amounts
        // reach the service, labelled by month.
        var lines = model.MonthlyAmounts
            .Where(m => m.Amount is > 0)
            .Select(m => new BudgetLineInput(m.Label, m.Amount!.Value))
            .ToList();

        try
        {
            await _budgets.CreateBudgetAsync(new CreateBudgetRequest
            {
                CompanyId = _companyContext.CompanyId.Value,
                FinancialYearId = _companyContext.FinancialYearId.Value,
                LedgerId = model.TargetType == "ledger" ? model.LedgerId : null,
                AccountGroupId = model.TargetType == "group" ? model.AccountGroupId : null,
                CostCentreId = model.CostCentreId,
                Name = model.Name,
                AlertThresholdPct = model.AlertThresholdPct,
                BlockOverBudget = model.BlockOverBudget,
                MonthlyAmounts = lines
            }, _currentUser.UserId, cancellationToken);

            TempData["Success"] = "Budget created.";
            return RedirectToAction(nameof(Index));
        }
        catch (AccountingException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            await PopulateDropdownsAsync(cancellationToken);
            // The posted model already holds the month rows, so only the dropdowns need rebuilding
            // before the form is shown again.
            return View(model);
        }
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // These lists feed the ledger, account group and cost centre dropdowns in the create view.
        ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Groups = await _companySetup.ListAccountGroupsFlatAsync(_companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.CostCentres = await _masterData.ListCostCentresAsync(_companyContext.CompanyId!.Value, cancellationToken);
    }

    /// Derives 12 month labels ("yyyy-MM") from the selected financial year's start date.
    private async Task<List<MonthlyAmountViewModel>> MonthlyLabelsAsync(CancellationToken cancellationToken)
    {
        var years = await _companySetup.ListFinancialYearsAsync(_companyContext.CompanyId!.Value, cancellationToken);
        var fy = years.FirstOrDefault(f => f.Id == _companyContext.FinancialYearId);
        // If the selected year is not found in the company's list, the labels start from today
        // instead.
        var start = fy?.StartDate ?? DateOnly.FromDateTime(DateTime.Today);

        var months = new List<MonthlyAmountViewModel>(12);
        for (var i = 0; i < 12; i++)
        {
            // For a year starting in April, i = 0 through 11 gives labels for April through to
            // March of the next year. Only the year and month of each date are used.
            var d = start.AddMonths(i);
            months.Add(new MonthlyAmountViewModel { Label = $"{d.Year:D4}-{d.Month:D2}" });
        }
        return months;
    }
}
