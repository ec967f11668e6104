/*
 * Runs the sales invoice lifecycle for the company and financial year held in CompanyContext:
 * listing invoices, entering a draft, showing it, printing it, posting it and cancelling it. Index
 * and both Create actions redirect to the company picker when either id is missing. The create
 * form opens on the working date with a fixed number of blank line rows, and only rows with an
 * item and a positive quantity reach the service. Post and Cancel always redirect back to Details
 * and report the outcome through TempData.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.SalesPurchase;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:voucher.create")]
public sealed class SalesInvoiceController : Controller
{
    /// <summary>
    /// Minimum number of line rows the create form shows; a re-rendered form is topped back up to
    /// this count but never trimmed.
    /// </summary>
    private const int BlankLineRows = 6;

    private readonly ISalesInvoiceService sales;
    private readonly IMasterDataService masters;
    private readonly ICompanySetupService companySetup;
    private readonly IStatutoryService statutory;
    private readonly CompanyContext companyContext;
    private readonly ICurrentUser currentUser;
    private readonly WorkingDateContext workingDate;

    public SalesInvoiceController(
        ISalesInvoiceService sales,
        IMasterDataService masters,
        ICompanySetupService companySetup,
        IStatutoryService statutory,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        this.sales = sales;
        this.masters = masters;
        this.companySetup = companySetup;
        this.statutory = statutory;
        this.companyContext = companyContext;
        this.currentUser = currentUser;
        this.workingDate = workingDate;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Both ids are needed because the listing is scoped by company and year; TempData keeps
        // the message across the redirect.
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var list = await sales.ListSalesInvoicesAsync(
            companyContext.CompanyId.Value,
            companyContext.FinancialYearId.Value,
            cancellationToken: cancellationToken);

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

        // New invoices default to the working date from WorkingDateContext rather than the system
        // clock.
        var model = new CreateSalesInvoiceViewModel { InvoiceDate = workingDate.Today };
        for (var i = 0; i < BlankLineRows; i++)
        {
            model.Lines.Add(new InvoiceLineRowViewModel());
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateSalesInvoiceViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Rows with no item, or with a null, zero or negative quantity, count as blank and are
        // dropped silently. With six rows where two have an item and Qty 5 and a third has an item
        // and Qty 0, only two lines are sent.
        var filledLines = model.Lines
            .Where(l => l.ItemId.HasValue && l.Qty > 0)
            .ToList();

        // This error makes ModelState invalid, so the service is never called with an empty line
        // list.
        if (filledLines.Count == 0)
        {
            ModelState.AddModelError(string.Empty, "Add at least one item line with a quantity greater than zero.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // The company and year come from the context, not from the posted form; a missing
                // Rate or DiscountAmount becomes 0.
                var request = new CreateSalesInvoiceRequest
                {
                    CompanyId = companyContext.CompanyId.Value,
                    FinancialYearId = companyContext.FinancialYearId.Value,
                    InvoiceDate = model.InvoiceDate,
                    CustomerLedgerId = model.CustomerLedgerId,
                    GodownId = model.GodownId,
                    PaymentTermId = model.PaymentTermId,
                    Narration = model.Narration,
                    TcsCategoryId = model.TcsCategoryId,
                    Lines = filledLines.Select(l => new InvoiceLineInput
                    {
                        ItemId = l.ItemId!.Value,
                        Qty = l.Qty ?? 0,
                        Rate = l.Rate ?? 0,
                        DiscountAmount = l.DiscountAmount ?? 0
                    }).ToList()
                };

                // On success the redirect goes to the new invoice's Details page, so refreshing
                // does not resubmit the form.
                var result = await sales.CreateSalesInvoiceAsync(request, currentUser.UserId!.Value, cancellationToken);
                TempData["Success"] = "Sales invoice created as a draft.";
                return RedirectToAction(nameof(Details), new { id = result.Id });
            }
            catch (AccountingException ex)
            {
                // Accounting failures are shown on the re-rendered form; other exceptions are not
                // caught here.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // Dropdown lists live in ViewBag and are not posted back, so they must be reloaded before
        // the form is redisplayed.
        await PopulateDropdownsAsync(cancellationToken);
        while (model.Lines.Count < BlankLineRows)
        {
            model.Lines.Add(new InvoiceLineRowViewModel());
        }
        return View(model);
    }

    public async Task<IActionResult> Print(long id, string? template, CancellationToken cancellationToken)
    {
        // The invoice is loaded before the company check, so an unknown id returns 404 even when
        // no company is selected.
        var invoice = await sales.GetSalesInvoiceWithItemsAsync(id, cancellationToken);
        if (invoice is null)
        {
            return NotFound();
        }

        if (!companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var company = await companySetup.GetCompanySettingsAsync(companyContext.CompanyId.Value, cancellationToken);

        // Any template value other than exactly "compact", including null or a different letter
        // case, falls back to "gst".
        var model = new PrintSalesInvoiceViewModel
        {
            Invoice = invoice,
            Company = company,
            Template = template == "compact"
                ? "compact"
                : "gst"
        };

        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var invoice = await sales.GetSalesInvoiceWithItemsAsync(id, cancellationToken);
        if (invoice is null)
        {
            return NotFound();
        }

        // Payment ledgers are loaded only for draft invoices; for any other status
        // ViewBag.PaymentLedgers stays unset.
        if (invoice.Invoice.Status == "draft")
        {
            ViewBag.PaymentLedgers = await GetPaymentLedgersAsync(cancellationToken);
        }

        return View(invoice);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(PostSalesInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // AmountReceived and PaymentLedgerId are passed to the service as submitted.
            await sales.PostSalesInvoiceAsync(model.Id, currentUser.UserId!.Value,
                new PostSalesInvoiceOptions { AmountReceived = model.AmountReceived, PaymentLedgerId = model.PaymentLedgerId }, cancellationToken);
            TempData["Success"] = "Sales invoice posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelInvoiceViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // Whatever reason was submitted is handed to the service along with the acting user.
            await sales.CancelSalesInvoiceAsync(model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Sales invoice cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// Fetches all of the company's ledgers, then keeps only those whose type is Bank or Cash,
    /// filtering in memory.
    /// </summary>
    private async Task<IReadOnlyList<RenreRa.Application.DTOs.Masters.LedgerDto>> GetPaymentLedgersAsync(CancellationToken cancellationToken)
    {
        var ledgers = await companySetup.ListLedgersAsync(companyContext.CompanyId!.Value, cancellationToken);
        return ledgers.Where(l => l.LedgerType is RenreRa.Domain.Enums.LedgerType.Bank
            or RenreRa.Domain.Enums.LedgerType.Cash).ToList();
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // Each list is awaited in turn and scoped to the selected company, so the context must
        // hold a company id before this runs.
        ViewBag.Customers = await masters.ListCustomersAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Items = await masters.ListItemsAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Godowns = await masters.ListGodownsAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.PaymentTerms = await masters.ListPaymentTermsAsync(companyContext.CompanyId!.Value, cancellationToken);
        // Only enabled TCS categories are offered on the form.
        ViewBag.TcsCategories = await statutory.ListTcsCategoriesAsync(companyContext.CompanyId.Value, enabledOnly: true, cancellationToken);
    }
}
