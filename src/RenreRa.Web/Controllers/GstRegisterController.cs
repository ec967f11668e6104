/*
 * Shows the GST register for the company and financial year selected in CompanyContext, under the
 * report.view policy. Both must be set, or the user is redirected to the company page. The
 * optional from and to dates pass unchanged to the service and are echoed back in ViewBag.Filter
 * so the view can show the active filter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:report.view")]
public sealed class GstRegisterController : Controller
{
    private readonly IGstRegisterService gstRegister;
    private readonly CompanyContext companyContext;

    public GstRegisterController(IGstRegisterService gstRegister, CompanyContext companyContext)
    {
        this.gstRegister = gstRegister;
        this.companyContext = companyContext;
    }

    public async Task<IActionResult> Index(DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Null dates reach the service as null, and that service decides how a missing bound is
        // treated.
        var result = await gstRegister.GetGstRegisterAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            fromDate,
            toDate,
            cancellationToken);

        ViewBag.Filter = new GstRegisterFilterViewModel { FromDate = fromDate, ToDate = toDate };
        return View(result);
    }
}
