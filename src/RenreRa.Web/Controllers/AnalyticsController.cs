/*
 * Serves the analytics report pages, and every action needs the report.view permission policy.
 * Each action first checks that CompanyContext holds both a company and a financial year. If
 * either is missing, it sends the user to the Company Index page with an error message. Otherwise
 * it passes both ids and the query's filter values to IAnalyticsService and renders what comes
 * back. The filter values are put in ViewBag so the view can show the range or grouping that was
 * used.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Analytics;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:report.view")]
public sealed class AnalyticsController(IAnalyticsService analytics, CompanyContext companyContext) : Controller
{
    private readonly IAnalyticsService _analytics = analytics;
    private readonly CompanyContext _companyContext = companyContext;

    /// <summary>
    /// GET /Analytics/Customers?fromDate&amp;toDate — customer-wise analytics for the selected
    /// company and financial year.
    /// </summary>
    public async Task<IActionResult> Customers(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        // Both ids must be present, which is why the calls below can read .Value without a further
        // null check.
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            // TempData keeps the message across the redirect so the Company page can show it.
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // A missing fromDate or toDate reaches the service as null, unchanged; this action adds no
        // default range.
        var rows = await _analytics.GetCustomerAnalyticsAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, fromDate, toDate, cancellationToken);
        // Rebuilt from the raw query values, so the form shows exactly what was asked for,
        // including empty bounds.
        ViewBag.Filter = new DateRangeAnalyticsFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    /// <summary>
    /// GET /Analytics/Suppliers?fromDate&amp;toDate — supplier-wise analytics for the selected
    /// company and financial year.
    /// </summary>
    public async Task<IActionResult> Suppliers(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await _analytics.GetSupplierAnalyticsAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, fromDate, toDate, cancellationToken);
        ViewBag.Filter = new DateRangeAnalyticsFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    /// <summary>
    /// GET /Analytics/Items?fromDate&amp;toDate — item-wise analytics, with the top five asked for.
    /// </summary>
    public async Task<IActionResult> Items(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Unlike the other reports, this one asks for a fixed limit of five items; changing the
        // number changes what every user sees.
        var rows = await _analytics.GetItemAnalyticsAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, fromDate, toDate, topN: 5, cancellationToken);
        ViewBag.Filter = new DateRangeAnalyticsFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    /// <summary>
    /// GET /Analytics/Profitability?groupBy&amp;fromDate&amp;toDate — profitability grouped by the
    /// chosen axis.
    /// </summary>
    public async Task<IActionResult> Profitability(ProfitabilityGroupBy groupBy, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // If groupBy is missing from the query, model binding leaves it at the enum's default
        // value rather than rejecting the request.
        var rows = await _analytics.GetProfitabilityAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, groupBy, fromDate, toDate, cancellationToken);
        ViewBag.Filter = new ProfitabilityFilterViewModel { GroupBy = groupBy, FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    /// <summary>
    /// GET /Analytics/Expenses?fromDate&amp;toDate — expense analysis for the selected company
    /// and financial year.
    /// </summary>
    public async Task<IActionResult> Expenses(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var analysis = await _analytics.GetExpenseAnalysisAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, fromDate, toDate, cancellationToken);
        ViewBag.Filter = new DateRangeAnalyticsFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(analysis);
    }

    /// <summary>
    /// GET /Analytics/MonthlySummary?month — the business summary for one month, defaulting to
    /// the current one.
    /// </summary>
    public async Task<IActionResult> MonthlySummary(DateOnly? month, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // With no month given, today's date on the server's local clock is used as it is; for
        // example, on the 15th that day is passed, not the first of the month.
        var effectiveMonth = month ?? DateOnly.FromDateTime(DateTime.Today);
        var summary = await _analytics.GetMonthlyBusinessSummaryAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, effectiveMonth, cancellationToken);

        // The resolved month is sent to the view, so the page names the month it used even when
        // the query had none.
        ViewBag.Month = effectiveMonth;
        return View(summary);
    }
}
