/*
 * Serves the receivables and payables report pages: outstanding lists, ageing, party statements,
 * collection and payment-due dashboards, plus a CSV export for bulk supplier payments. Every
 * action reads the selected company from the shared CompanyContext before doing anything. The
 * report actions also need a financial year; the export needs only the company. If a required
 * value is missing, the action sets a TempData error and redirects to the company picker. Report
 * data comes from IOutstandingService, and customer or supplier lists for the filter dropdowns
 * come from IMasterDataService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// The class-level policy covers every action here, including the POST export, so no action needs
/// its own attribute.
/// </summary>
[Authorize(Policy = "permission:report.view")]
public sealed class OutstandingController(
    IOutstandingService outstanding,
    IMasterDataService masterData,
    CompanyContext companyContext) : Controller
{
    public async Task<IActionResult> Receivables(long? customerId, CancellationToken cancellationToken)
    {
        // Both ids are required because every service call below takes both; TempData is used so
        // the message survives the redirect.
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // customerId is passed through unchanged, so a request without it reaches the service with
        // null.
        var rows = await outstanding.ListCustomerOutstandingAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            customerId,
            false,
            null,
            cancellationToken);
        ViewBag.Customers = await masterData.ListCustomersAsync(companyContext.CompanyId.Value, cancellationToken);
        // The filter model carries the requested id back to the view alongside the customer list
        // built just above it.
        ViewBag.Filter = new OutstandingListFilterViewModel { PartyId = customerId };

        return View(rows);
    }

    public async Task<IActionResult> Payables(long? supplierId, CancellationToken cancellationToken)
    {
        // Same guard as Receivables, repeated because each action can be reached directly by URL.
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var rows = await outstanding.ListSupplierOutstandingAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            supplierId,
            false,
            null,
            cancellationToken);
        // The supplier list fills the filter dropdown, and the filter model echoes the requested
        // supplierId back to the view.
        ViewBag.Suppliers = await masterData.ListSuppliersAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new OutstandingListFilterViewModel { PartyId = supplierId };

        return View(rows);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> BulkPaymentExport(long[] invoiceId, CancellationToken cancellationToken)
    {
        // Only the company is checked here, because the beneficiaries call takes the company and
        // invoice ids but no financial year.
        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }
        // invoiceId holds the ids of the bills ticked on the Payables page; with none ticked, the
        // user goes back to an unfiltered Payables page.
        if (invoiceId.Length == 0)
        {
            TempData["Error"] = "Select at least one bill.";
            return RedirectToAction(nameof(Payables));
        }

        // The ids go to the service as posted; this method does no de-duplication or ownership
        // check of its own.
        var beneficiaries = await outstanding.GetBulkPaymentBeneficiariesAsync(
            companyContext.CompanyId.Value,
            invoiceId,
            cancellationToken);

        var csv = new System.Text.StringBuilder();
        // The header row and every data row end in CRLF, so each record sits on its own line.
        csv.Append("Beneficiary Name,Account Number,IFSC Code,Amount,Payment Type,Narration,Note\r\n");
        foreach (var item in beneficiaries)
        {
            // Each row joins seven cells. Free-text values go through Cell, while the amount goes
            // straight in with two decimals, so 1234.5 becomes 1234.50. The payment type is always
            // NEFT. Rows missing bank details are still written, with a warning in the Note
            // column.
            csv.AppendJoin(',',
                    Cell(item.SupplierName),
                    Cell(item.BankAccountNo),
                    Cell(item.BankIfsc),
                    item.Amount.ToString("F2"),
                    "NEFT",
                    Cell("Payment - " + item.SupplierName),
                    Cell(item.MissingBankDetails ? "MISSING BANK DETAILS - add before uploading" : ""))
                .Append("\r\n");
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the file body is plain UTF-8 text.
        return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "bulk-payment-export.csv");
    }

    public async Task<IActionResult> CustomerAgeing(DateOnly? asOf, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // When no date is given, the report uses today's date from the server's local clock.
        var effectiveAsOf = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        var aging = await outstanding.GetCustomerAgeingAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            effectiveAsOf,
            cancellationToken);
        // The view gets the date actually used, so a defaulted date is shown rather than left
        // blank.
        ViewBag.AsOf = effectiveAsOf;

        return View(aging);
    }

    public async Task<IActionResult> SupplierAgeing(DateOnly? asOf, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Same defaulting as CustomerAgeing: a missing asOf becomes the server's local date.
        var effectiveAsOf = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        var aging = await outstanding.GetSupplierAgeingAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            effectiveAsOf,
            cancellationToken);
        ViewBag.AsOf = effectiveAsOf;

        return View(aging);
    }

    public async Task<IActionResult> CustomerStatement(long? customerId, DateOnly? from, DateOnly? to, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.Customers = await masterData.ListCustomersAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new PartyStatementFilterViewModel { PartyId = customerId, FromDate = from, ToDate = to };
        // Without a customer, the view still gets its dropdown and filter but a null model, so it
        // can show only the picker.
        if (!customerId.HasValue)
            return View(null);

        // from and to may each be null; the service decides the date range in that case.
        var statement = await outstanding.GetCustomerStatementAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            customerId.Value,
            from,
            to,
            cancellationToken);

        return View(statement);
    }

    public async Task<IActionResult> SupplierStatement(long? supplierId, DateOnly? from, DateOnly? to, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        ViewBag.Suppliers = await masterData.ListSuppliersAsync(companyContext.CompanyId.Value, cancellationToken);
        ViewBag.Filter = new PartyStatementFilterViewModel { PartyId = supplierId, FromDate = from, ToDate = to };
        // With no supplier chosen, no statement is fetched, and the view shows just the picker.
        if (!supplierId.HasValue)
            return View(null);

        var statement = await outstanding.GetSupplierStatementAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            supplierId.Value,
            from,
            to,
            cancellationToken);

        return View(statement);
    }

    public async Task<IActionResult> CollectionDashboard(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // The dashboard is scoped by company and financial year only; there are no user filters.
        var dashboard = await outstanding.GetCollectionDashboardAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            cancellationToken);

        return View(dashboard);
    }

    public async Task<IActionResult> PaymentDueDashboard(CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Mirrors CollectionDashboard for the supplier side, with the same two scope ids.
        var dashboard = await outstanding.GetPaymentDueDashboardAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            cancellationToken);

        return View(dashboard);
    }

    // Quotes a CSV field when it contains a comma, quote, or line break.
    internal static string Cell(string? value)
    {
        // Null becomes an empty cell. A value like a,"b" is wrapped in quotes with inner quotes
        // doubled, giving "a,""b""", while plain text is returned unchanged.
        var text = value ?? string.Empty;
        return text.Contains(',') || text.Contains('"') || text.Contains('\n')
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }
}
