/*
 * Serves five read-only accounting reports for the company and financial year held in the
 * request's CompanyContext. Each action first checks that both ids are set; if either is missing,
 * it puts an error in TempData and redirects to the Company index. Otherwise it fills in defaults
 * for any missing filters and asks the report service for the data. It then passes the result to
 * the view, with the filter values used in ViewBag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Every action in this controller requires the report.view permission policy, because none of them
/// overrides this attribute.
/// </summary>
[Authorize(Policy = "permission:report.view")]
public sealed class AccountingReportController : Controller
{
  private readonly IAccountingReportService reports;
  private readonly ICompanySetupService companySetup;
  /// <summary>
  /// Supplies the selected company and financial year ids that every action reads; either one may
  /// be null.
  /// </summary>
  private readonly CompanyContext companyContext;

  public AccountingReportController(IAccountingReportService reports, ICompanySetupService companySetup, CompanyContext companyContext)
  {
    this.reports = reports;
    this.companySetup = companySetup;
    this.companyContext = companyContext;
  }

  public async Task<IActionResult> Ledger(long? ledgerId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
  {
    // Both ids are required because every report query is scoped by company and financial year,
    // and the later .Value calls rely on this check.
    if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
    {
      TempData["Error"] = "Select a company and financial year first.";
      return RedirectToAction("Index", "Company");
    }

    // The ledger list is loaded before the ledgerId check, so it is available to the view both
    // when no ledger is chosen and when a report is shown.
    ViewBag.Ledgers = await companySetup.ListLedgersAsync(companyContext.CompanyId.Value, cancellationToken);
    ViewBag.Filter = new LedgerReportFilterViewModel { LedgerId = ledgerId, FromDate = fromDate, ToDate = toDate };

    // With no ledger selected, the view gets a null model and only the filter, and the report
    // service is not called.
    if (!ledgerId.HasValue)
      return View(null);

    // fromDate and toDate may still be null here and are passed to the service as they are, with
    // no default applied.
    var report = await reports.GetLedgerReportAsync(
        companyContext.CompanyId.Value,
        companyContext.FinancialYearId.Value,
        ledgerId.Value,
        fromDate,
        toDate,
        cancellationToken);
    return View(report);
  }

  public async Task<IActionResult> TrialBalance(DateOnly? asOfDate, CancellationToken cancellationToken)
  {
    if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
    {
      TempData["Error"] = "Select a company and financial year first.";
      return RedirectToAction("Index", "Company");
    }

    // A missing date falls back to today's date from the server's local clock. The date actually
    // used is put in ViewBag so the view can show it.
    var effectiveDate = asOfDate ?? DateOnly.FromDateTime(DateTime.Today);
    var report = await reports.GetTrialBalanceAsync(companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, effectiveDate, cancellationToken);
    ViewBag.AsOfDate = effectiveDate;
    return View(report);
  }

  public async Task<IActionResult> ProfitAndLoss(DateOnly? asOfDate, CancellationToken cancellationToken)
  {
    if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
    {
      TempData["Error"] = "Select a company and financial year first.";
      return RedirectToAction("Index", "Company");
    }

    var effectiveDate = asOfDate ?? DateOnly.FromDateTime(DateTime.Today);
    var report = await reports.GetProfitAndLossAsync(companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, effectiveDate, cancellationToken);
    ViewBag.AsOfDate = effectiveDate;
    return View(report);
  }

  public async Task<IActionResult> BalanceSheet(DateOnly? asOfDate, CancellationToken cancellationToken)
  {
    if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
    {
      TempData["Error"] = "Select a company and financial year first.";
      return RedirectToAction("Index", "Company");
    }

    var effectiveDate = asOfDate ?? DateOnly.FromDateTime(DateTime.Today);
    var report = await reports.GetBalanceSheetAsync(companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, effectiveDate, cancellationToken);
    ViewBag.AsOfDate = effectiveDate;
    return View(report);
  }

  public async Task<IActionResult> PartyOutstanding(LedgerType? ledgerType, DateOnly? asOfDate, CancellationToken cancellationToken)
  {
    if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
    {
      TempData["Error"] = "Select a company and financial year first.";
      return RedirectToAction("Index", "Company");
    }

    // Without a type, the report lists customers. Both defaults are echoed back in the filter
    // model below, so the form shows the values actually used rather than blanks.
    var effectiveType = ledgerType ?? LedgerType.Customer;
    var effectiveDate = asOfDate ?? DateOnly.FromDateTime(DateTime.Today);
    var rows = await reports.GetPartyOutstandingAsync(
        companyContext.CompanyId.Value,
        companyContext.FinancialYearId.Value,
        effectiveType,
        effectiveDate,
        cancellationToken);

    ViewBag.Filter = new PartyOutstandingFilterViewModel { LedgerType = effectiveType, AsOfDate = effectiveDate };
    return View(rows);
  }
}
