/*
 * Serves the accounting, stock, asset, GST and analytics reports for the company and financial
 * year held in the shared CompanyContext. Most actions start by checking that context. If the
 * company (and, for year-bound reports, the financial year) is missing, they set a TempData error
 * and redirect to the company picker before touching any service. Otherwise each action passes the
 * context ids and the query-string filters to one application service and returns the result as
 * the view model. The filters are echoed back through ViewBag so the view can redraw its filter
 * form. The GST actions first validate a "YYYY-MM" period, then turn it into a calendar-month date
 * range.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:report.view")]
public sealed partial class ReportingController : Controller
{
    /// <summary>
    /// Supplies the ledger, stock, day book, register, valuation and diagnostics reports; each call
    /// is scoped by the company id and, where the report needs it, the financial year id.
    /// </summary>
    private readonly IReportingService reporting;
    private readonly IFixedAssetService fixedAssets;
    private readonly IGstFilingService gstFiling;
    private readonly IAnalyticsService analytics;
    private readonly IOutstandingService outstanding;
    private readonly ICompanySetupService companySetup;
    private readonly IMasterDataService masterData;
    /// <summary>
    /// Per-request selection state: a nullable CompanyId, a nullable FinancialYearId, and a
    /// Companies list that the GST actions search for the selected company's GSTIN.
    /// </summary>
    private readonly CompanyContext companyContext;

    public ReportingController(
        IReportingService reporting,
        IFixedAssetService fixedAssets,
        IGstFilingService gstFiling,
        IAnalyticsService analytics,
        IOutstandingService outstanding,
        ICompanySetupService companySetup,
        IMasterDataService masterData,
        CompanyContext companyContext)
    {
        this.reporting = reporting;
        this.fixedAssets = fixedAssets;
        this.gstFiling = gstFiling;
        this.analytics = analytics;
        this.outstanding = outstanding;
        this.companySetup = companySetup;
        this.masterData = masterData;
        this.companyContext = companyContext;
    }

    /// <summary>
    /// Without a ledgerId, the report opens on the first cash ledger by name. If the company has no
    /// cash ledger, the view gets a null model but still receives the empty ledger list and the
    /// filter.
    /// </summary>
    public async Task<IActionResult> CashBook(
        long? ledgerId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Fetches every ledger of the company and keeps only cash ledgers in memory, sorted by
        // name, so the default pick is stable: with "Cash" and "Petty Cash", "Cash" is chosen.
        var ledgers = await companySetup.ListLedgersAsync(companyContext.CompanyId.Value, cancellationToken);
        var cashLedgers = ledgers.Where(l => l.LedgerType == LedgerType.Cash).OrderBy(l => l.Name).ToList();
        var selectedId = ledgerId ?? cashLedgers.FirstOrDefault()?.Id;

        ViewBag.CashLedgers = cashLedgers;
        // The bank book filter model is reused here, so BankLedgerId carries the selected cash
        // ledger id back to the form.
        ViewBag.Filter = new BankBookFilterViewModel { BankLedgerId = selectedId, FromDate = fromDate, ToDate = toDate };

        // A null id here means there is no ledgerId argument and no cash ledger to fall back on,
        // so no report is requested.
        if (selectedId is null)
        {
            return View(model: null);
        }

        var report = await reporting.GetCashBookAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            selectedId.Value,
            fromDate,
            toDate,
            cancellationToken);
        return View(report);
    }

    public async Task<IActionResult> OutstandingReconciliation(
        DateOnly? asOf, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // With no asOf date, the server's local current date is used. Both queries below share
        // that one date, so the customer and supplier figures are as of the same day.
        var effectiveDate = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        var customers = await outstanding.GetOutstandingReconciliationAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value,
            LedgerType.Customer, effectiveDate, cancellationToken);
        var suppliers = await outstanding.GetOutstandingReconciliationAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value,
            LedgerType.Supplier, effectiveDate, cancellationToken);

        ViewBag.Customers = customers;
        ViewBag.Suppliers = suppliers;
        ViewBag.AsOf = effectiveDate;
        return View();
    }

    /// <summary>
    /// Stock reports need only a company, not a financial year, so only CompanyId is checked.
    /// </summary>
    public async Task<IActionResult> StockSummary(CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await reporting.GetStockSummaryAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(rows);
    }

    public async Task<IActionResult> GodownStock(CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await reporting.GetGodownStockAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(rows);
    }

    public async Task<IActionResult> StockLedger(
        long? itemId, long? godownId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Items and godowns are loaded before the itemId check so the filter dropdowns render even
        // when no item has been chosen yet.
        ViewBag.Items = await masterData.ListItemsAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Godowns = await masterData.ListGodownsAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new StockLedgerFilterViewModel
        {
            ItemId = itemId,
            GodownId = godownId,
            FromDate = fromDate,
            ToDate = toDate,
        };

        // The stock ledger is per item, so nothing is queried until an item is picked; godownId
        // may stay null and is passed through as given.
        if (itemId is null)
        {
            return View(model: null);
        }

        var report = await reporting.GetStockLedgerReportAsync(
            companyContext.CompanyId.Value, itemId.Value, godownId, fromDate, toDate, cancellationToken);
        return View(report);
    }

    public async Task<IActionResult> CostCentreReport(CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await reporting.GetCostCentreReportAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, cancellationToken);
        return View(rows);
    }

    /// <summary>
    /// The type parameter is a voucher type code string. It is passed both to the report query and
    /// back to the filter as VoucherTypeCode, so the dropdown keeps the chosen type selected.
    /// </summary>
    public async Task<IActionResult> DayBook(
        DateOnly? fromDate, DateOnly? toDate, string? type, VoucherStatus? status, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await reporting.GetDayBookAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            fromDate,
            toDate,
            type,
            status,
            cancellationToken);

        // The voucher types for the filter dropdown are fetched after the day book rows; this call
        // does not depend on the report result.
        ViewBag.VoucherTypes = await companySetup.ListVoucherTypesAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new DayBookFilterViewModel
        {
            FromDate = fromDate,
            ToDate = toDate,
            VoucherTypeCode = type,
            Status = status,
        };
        return View(rows);
    }

    /// <summary>
    /// Works like CashBook, but filters on bank ledgers: a missing bankLedgerId falls back to the
    /// alphabetically first bank ledger, and with none the view gets a null model.
    /// </summary>
    public async Task<IActionResult> BankBook(
        long? bankLedgerId, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var ledgers = await companySetup.ListLedgersAsync(companyContext.CompanyId.Value, cancellationToken);
        var bankLedgers = ledgers.Where(l => l.LedgerType == LedgerType.Bank).OrderBy(l => l.Name).ToList();
        var selectedBankId = bankLedgerId ?? bankLedgers.FirstOrDefault()?.Id;

        ViewBag.BankLedgers = bankLedgers;
        ViewBag.Filter = new BankBookFilterViewModel { BankLedgerId = selectedBankId, FromDate = fromDate, ToDate = toDate };

        if (selectedBankId is null)
        {
            return View(model: null);
        }

        var report = await reporting.GetBankBookAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            selectedBankId.Value,
            fromDate,
            toDate,
            cancellationToken);
        return View(report);
    }

    /// <summary>
    /// The sales and purchase registers take the same date range and voucher status filter and
    /// share RegisterFilterViewModel.
    /// </summary>
    public async Task<IActionResult> SalesRegister(
        DateOnly? fromDate, DateOnly? toDate, VoucherStatus? status, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var report = await reporting.GetSalesRegisterAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, fromDate, toDate, status, cancellationToken);

        ViewBag.Filter = new RegisterFilterViewModel
        {
            FromDate = fromDate,
            ToDate = toDate,
            Status = status,
        };
        return View(report);
    }

    public async Task<IActionResult> PurchaseRegister(
        DateOnly? fromDate, DateOnly? toDate, VoucherStatus? status, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var report = await reporting.GetPurchaseRegisterAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, fromDate, toDate, status, cancellationToken);

        ViewBag.Filter = new RegisterFilterViewModel
        {
            FromDate = fromDate,
            ToDate = toDate,
            Status = status,
        };
        return View(report);
    }

    public async Task<IActionResult> ItemWise(
        DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await reporting.GetItemWiseReportAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, fromDate, toDate, cancellationToken);

        ViewBag.Filter = new DateRangeFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    public async Task<IActionResult> StockValuation(CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        var report = await reporting.GetStockValuationReportAsync(companyContext.CompanyId.Value, cancellationToken);
        return View(report);
    }

    public async Task<IActionResult> Diagnostics(
        DateOnly? asOf, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // As in OutstandingReconciliation, a missing asOf defaults to the server's current local
        // date, which ViewBag.AsOf shows back to the user.
        var effectiveDate = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        var problems = await reporting.GetFinancialDiagnosticsAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            effectiveDate,
            cancellationToken);

        ViewBag.AsOf = effectiveDate;
        return View(problems);
    }

    public async Task<IActionResult> AssetRegister(
        long? categoryId,
        FixedAssetStatus? status,
        CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Named arguments are used for status and the cancellation token; categoryId and status
        // may both be null and are forwarded as they are.
        var rows = await fixedAssets.GetAssetRegisterAsync(
            companyContext.CompanyId.Value,
            categoryId,
            status: status,
            cancellationToken: cancellationToken);

        // The category list for the filter dropdown is loaded on every request, whatever filter is
        // applied.
        ViewBag.Categories = await fixedAssets.ListAssetCategoriesAsync(
            companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new AssetRegisterFilterViewModel
        {
            CategoryId = categoryId,
            Status = status,
        };
        return View(rows);
    }

    public async Task<IActionResult> AssetDepreciationReport(
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        // Unlike the ledger-based reports, the depreciation report is scoped by company only; the
        // date range is forwarded without defaults.
        var rows = await fixedAssets.GetDepreciationReportAsync(
            companyContext.CompanyId.Value,
            fromDate,
            toDate,
            cancellationToken);

        ViewBag.Filter = new DateRangeFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(rows);
    }

    /// <summary>
    /// Accepts exactly four digits, a hyphen and two digits, such as "2024-07". Because of this
    /// fixed shape, the slices [..4] and [5..7] used later stay in bounds.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}$")]
    private static partial Regex PeriodPattern();

    /// <summary>
    /// Renders the period picker. It is synchronous because it only reads the GSTIN from the
    /// in-memory company list and echoes the period, or an empty string if none is given.
    /// </summary>
    public IActionResult GstFiling(string? period)
    {
        if (companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.CompanyGstin = companyContext.Companies
            .FirstOrDefault(c => c.Id == companyContext.CompanyId.Value)?.Gstin;
        ViewBag.Period = period ?? string.Empty;
        return View();
    }

    public async Task<IActionResult> GstFilingGstr1(string? period, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // A missing period becomes empty so the regex check below rejects it, instead of IsMatch
        // receiving null.
        period ??= string.Empty;
        if (!PeriodPattern().IsMatch(period))
        {
            TempData["Error"] = "Pick a valid period.";
            return RedirectToAction(nameof(GstFiling));
        }

        // GSTR-1 is built for a specific GSTIN, so a company without one is sent back to the
        // picker with an instruction. The GSTR-3B action has no such check.
        var gstin = companyContext.Companies
            .FirstOrDefault(c => c.Id == companyContext.CompanyId.Value)?.Gstin;
        if (string.IsNullOrEmpty(gstin))
        {
            TempData["Error"] = "Set this company's GSTIN under Companies → Settings first.";
            return RedirectToAction(nameof(GstFiling));
        }

        // Validation must come first because PeriodDateRange parses fixed positions with
        // int.Parse.
        var (start, end) = PeriodDateRange(period);
        // Reorders the period to month then year: "2024-07" gives "07" + "2024" = "072024".
        var retPeriod = period[5..7] + period[..4];

        var gstr1 = await gstFiling.BuildGstr1JsonAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            gstin,
            retPeriod,
            start,
            end,
            cancellationToken);

        // The GSTR-1 object is serialized as indented UTF-8 JSON and sent as a download; period
        // "2024-07" yields the file name "gstr1-2024-07.json".
        var bytes = JsonSerializer.SerializeToUtf8Bytes(gstr1, new JsonSerializerOptions { WriteIndented = true });
        return File(bytes, "application/json", $"gstr1-{period}.json");
    }

    public async Task<IActionResult> GstFilingGstr3b(string? period, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        period ??= string.Empty;
        if (!PeriodPattern().IsMatch(period))
        {
            TempData["Error"] = "Pick a valid period.";
            return RedirectToAction(nameof(GstFiling));
        }
        // GSTR-3B shares the period validation but renders a summary view rather than a file, so
        // no return-period string or GSTIN is built.
        var (start, end) = PeriodDateRange(period);

        var summary = await gstFiling.BuildGstr3bSummaryAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            start,
            end,
            cancellationToken);

        ViewBag.Period = period;
        return View(summary);
    }

    /// <summary>
    /// Converts a validated "YYYY-MM" period into the first and last day of that month. The end
    /// date comes from stepping to the first of the next month and back one day, so month lengths
    /// and leap years are handled: "2024-02" gives 2024-02-01 to 2024-02-29, and "2023-12" gives
    /// 2023-12-01 to 2023-12-31.
    /// </summary>
    private static (DateOnly Start, DateOnly End) PeriodDateRange(string period)
    {
        var year = int.Parse(period[..4]);
        var month = int.Parse(period[5..7]);
        var start = new DateOnly(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        return (start, end);
    }

    /// <summary>
    /// Cash flow and funds flow come from the analytics service; their optional date range is
    /// forwarded unchanged and echoed through the shared date-range filter model.
    /// </summary>
    public async Task<IActionResult> CashFlow(
        DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var result = await analytics.GetCashFlowAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            fromDate,
            toDate,
            cancellationToken);

        ViewBag.Filter = new DateRangeFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(result);
    }

    public async Task<IActionResult> FundsFlow(
        DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (companyContext.CompanyId is null || companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var result = await analytics.GetFundsFlowAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            fromDate,
            toDate,
            cancellationToken);

        ViewBag.Filter = new DateRangeFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(result);
    }
}
