/*
 * Builds the dashboard. Once a company and financial year are selected, it loads the trial
 * balance, the voucher list and the MIS analytics; otherwise it shows an empty dashboard for the
 * current user. The period query value picks a date range through ResolveDatePreset, and that
 * range drives only the MIS call, because the trial balance is always taken as of today. Privacy
 * and Error return plain views, and Error tags its view with a request id.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

public class HomeController : Controller
{
    private readonly ICurrentUser currentUser;
    private readonly CompanyContext companyContext;
    private readonly IAccountingReportService accountingReports;
    private readonly ICompanySetupService companySetup;
    private readonly IAnalyticsService analytics;

    public HomeController(
        ICurrentUser currentUser,
        CompanyContext companyContext,
        IAccountingReportService accountingReports,
        ICompanySetupService companySetup,
        IAnalyticsService analytics)
    {
        this.currentUser = currentUser;
        this.companyContext = companyContext;
        this.accountingReports = accountingReports;
        this.companySetup = companySetup;
        this.analytics = analytics;
    }

    public async Task<IActionResult> Index(
        string? period,
        DateOnly? from,
        DateOnly? to,
        CancellationToken cancellationToken)
    {
        // With no period in the query, the dashboard defaults to the month to date.
        var preset = period ?? "this-month";
        var today = DateOnly.FromDateTime(DateTime.Today);

        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            // Without a company and year no service is called, and the period is shown as today to
            // today.
            return View(new DashboardViewModel
            {
                CurrentUser = currentUser,
                PeriodPreset = preset,
                PeriodFrom = today,
                PeriodTo = today
            });
        }

        var financialYears = await companySetup.ListFinancialYearsAsync(companyContext.CompanyId.Value, cancellationToken);
        // If the selected year is not in the list, currentFy is null, and the this-fy and
        // previous-fy presets fall back to today only.
        var currentFy = financialYears.FirstOrDefault(f => f.Id == companyContext.FinancialYearId.Value);
        var (rangeFrom, rangeTo) = ResolveDatePreset(preset, currentFy, today);
        // The query dates replace the preset range only when the preset is custom and both are
        // given; if one is missing, the range stays on today.
        if (preset == "custom" && from.HasValue && to.HasValue)
        {
            (rangeFrom, rangeTo) = (from.Value, to.Value);
        }

        var trialBalance = await accountingReports.GetTrialBalanceAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            today,
            cancellationToken);

        var recentVouchers = await companySetup.ListVouchersAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            cancellationToken: cancellationToken);

        // Both counts cover the whole voucher list returned, not just the ten passed to the view.
        var draftCount = recentVouchers.Count(v => v.Status == Domain.Enums.VoucherStatus.Draft);
        var postedCount = recentVouchers.Count(v => v.Status == Domain.Enums.VoucherStatus.Posted);

        var mis = await analytics.GetMisDashboardAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            rangeFrom,
            rangeTo,
            cancellationToken);

        var model = new DashboardViewModel
        {
            CurrentUser = currentUser,
            TrialBalance = trialBalance,
            RecentVouchers = recentVouchers.Take(10).ToList(),
            DraftCount = draftCount,
            PostedCount = postedCount,
            Mis = mis,
            PeriodPreset = preset,
            PeriodFrom = rangeFrom,
            PeriodTo = rangeTo
        };
        return View(model);
    }

    /// <summary>
    /// Maps a preset name to a date range, which ends today for most presets. For example,
    /// previous-month with a today of 15 March in a leap year gives 1 February to 29 February, by
    /// taking the first of this month back one month for the start and back one day for the end.
    /// Unknown names, including custom, fall to today to today, as do the two year presets when
    /// there is no current year.
    /// </summary>
    private static (DateOnly, DateOnly) ResolveDatePreset(
        string preset,
        Application.DTOs.Masters.FinancialYearDto? currentFy,
        DateOnly today)
    {
        // For this-week the week starts on Monday: Sunday (0) steps back 6 days, and Wednesday (3)
        // steps back 2. For this-quarter, a month of 8 gives ((8-1)/3)*3+1 = 7, which is July 1.
        // For previous-fy the range ends the day before the current year starts, and it starts
        // one year before the current year's start. For example, a current year of
        // 2024-04-01..2025-03-31 gives 2023-04-01..2024-03-31. The `is var` patterns always match,
        // so their (today, today) branches never run.
        return preset switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "this-week" => DateOnly.FromDateTime(today.ToDateTime(TimeOnly.MinValue)
                .AddDays(-((int)today.DayOfWeek == 0 ? 6 : (int)today.DayOfWeek - 1))) is var weekStart
                ? (weekStart, today)
                : (today, today),
            "this-month" => (new DateOnly(today.Year, today.Month, 1), today),
            "previous-month" => (new DateOnly(today.Year, today.Month, 1).AddMonths(-1),
                                 new DateOnly(today.Year, today.Month, 1).AddDays(-1)),
            "this-quarter" => (new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today),
            "this-fy" when currentFy is not null => (currentFy.StartDate, today),
            "previous-fy" when currentFy is not null =>
                currentFy.StartDate.AddDays(-1) is var pfyEnd &&
                currentFy.StartDate.AddYears(-1) is var pfyStart
                    ? (pfyStart, pfyEnd)
                    : (today, today),
            _ => (today, today)
        };
    }

    public IActionResult Privacy()
    {
        return View();
    }

    /// <summary>
    /// Turns off response caching, so browsers and proxies do not store the error page.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        // Uses the current Activity id when one exists, otherwise the request's TraceIdentifier.
        return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }
}
