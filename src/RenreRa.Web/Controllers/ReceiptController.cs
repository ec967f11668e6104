/*
 * Serves the customer receipt screens: it lists receipts, builds and saves new ones, and moves
 * existing receipts through posting, cancellation, cheque bounce and post-dated cheque clearing.
 * Every action that lists or creates receipts first checks that a company and financial year are
 * selected in CompanyContext, and those ids scope every service call. A new receipt is created as
 * a draft through IReceiptService and then, when requested, posted in a second call. Failures come
 * back as AccountingException and are shown to the user, either as form errors or as TempData
 * messages after a redirect to Details.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Customer receipts: allocation against open invoices, drafting and posting,
/// cancellation, and the cheque lifecycle (bounce, clear-PDC).
/// </summary>
[Authorize(Policy = "permission:receipt.create")]
public sealed class ReceiptController : Controller
{
    private readonly IReceiptService receipts;
    private readonly IOutstandingService outstanding;
    private readonly IMasterDataService masters;
    private readonly ICompanySetupService companySetup;
    /// <summary>
    /// Holds the selected company and financial year, which most actions require before they do
    /// anything.
    /// </summary>
    private readonly CompanyContext companyContext;
    private readonly ICurrentUser currentUser;
    /// <summary>
    /// Gives the default date for a new receipt.
    /// </summary>
    private readonly WorkingDateContext workingDate;

    public ReceiptController(
        IReceiptService receipts,
        IOutstandingService outstanding,
        IMasterDataService masters,
        ICompanySetupService companySetup,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        this.receipts = receipts;
        this.outstanding = outstanding;
        this.masters = masters;
        this.companySetup = companySetup;
        this.companyContext = companyContext;
        this.currentUser = currentUser;
        this.workingDate = workingDate;
    }

    public async Task<IActionResult> Index(string? status, CancellationToken cancellationToken)
    {
        // Without this guard the later .Value reads would throw, so the user is sent to pick a
        // company first.
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var list = await receipts.ListReceiptsAsync(companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, status, cancellationToken);
        ViewBag.StatusFilter = status;
        return View(list);
    }

    /// <summary>
    /// When a customerId is passed, for example after choosing a customer, the form opens already
    /// listing that customer's open invoices for allocation.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Create(long? customerId, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        var model = new CreateReceiptViewModel
        {
            CustomerLedgerId = customerId,
            ReceiptDate = workingDate.Today,
        };

        // With no customer chosen, no outstanding invoices are loaded.
        if (customerId.HasValue)
        {
            model.Allocations = await BuildAllocationRowsAsync(customerId.Value, cancellationToken);
        }

        // Dropdown lists travel in ViewBag, so they must be loaded on every render of the form.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateReceiptViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // These ids are nullable on the model, so each is checked here. Errors are collected
        // rather than returned early, which lets all missing fields show at once.
        if (!model.CustomerLedgerId.HasValue)
        {
            ModelState.AddModelError(nameof(model.CustomerLedgerId), "Choose a customer.");
        }

        if (!model.PaymentModeId.HasValue)
        {
            ModelState.AddModelError(nameof(model.PaymentModeId), "Choose a payment mode.");
        }

        if (!model.PaymentLedgerId.HasValue)
        {
            ModelState.AddModelError(nameof(model.PaymentLedgerId), "Choose a Cash/Bank ledger.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // Only rows with a positive amount become allocations. For example, rows holding
                // 500, empty and 0 produce a single allocation of 500, and a row left blank is
                // skipped because a null amount never compares greater than zero.
                var allocations = model.Allocations
                    .Where(a => a.Amount > 0)
                    .Select(a => new ReceiptAllocationInput
                    {
                        SalesInvoiceId = a.InvoiceId,
                        Amount = a.Amount ?? 0,
                    })
                    .ToList();

                var created = await receipts.CreateReceiptAsync(new CreateReceiptRequest
                {
                    CompanyId = companyContext.CompanyId.Value,
                    FinancialYearId = companyContext.FinancialYearId.Value,
                    ReceiptDate = model.ReceiptDate,
                    CustomerLedgerId = model.CustomerLedgerId.Value,
                    PaymentModeId = model.PaymentModeId.Value,
                    PaymentLedgerId = model.PaymentLedgerId.Value,
                    IsPdc = model.IsPdc,
                    Amount = model.Amount,
                    ReferenceNumber = model.ReferenceNumber,
                    ChequeNumber = model.ChequeNumber,
                    ChequeDate = model.ChequeDate,
                    ChequeBankName = model.ChequeBankName,
                    Narration = model.Narration,
                    Allocations = allocations,
                }, currentUser.UserId!.Value, cancellationToken);

                // Posting is a separate call made after the draft exists. If posting fails, the
                // draft stays saved, the user still goes to Details, and the message explains why
                // it was not posted.
                if (model.PostImmediately)
                {
                    try
                    {
                        await receipts.PostReceiptAsync(created.Id, currentUser.UserId.Value, cancellationToken);
                        TempData["Success"] = "Receipt created and posted.";
                    }
                    catch (AccountingException ex)
                    {
                        TempData["Error"] = "Receipt saved as a draft but could not be posted: " + ex.Message;
                    }
                }
                else
                {
                    TempData["Success"] = "Receipt created as a draft.";
                }

                // Both the posted and the draft outcome redirect to the saved receipt, so a
                // browser refresh cannot submit the form again.
                return RedirectToAction(nameof(Details), new { id = created.Id });
            }
            catch (AccountingException ex)
            {
                // A creation failure keeps the user on the form, with the message shown as a
                // model-level error.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The form is redisplayed with the posted values, including the allocation rows, so only
        // the dropdowns need reloading.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var receipt = await receipts.GetReceiptWithAllocationsAsync(id, cancellationToken);
        if (receipt is null)
        {
            return NotFound();
        }

        // Bank ledgers are loaded only when a posted receipt carries a post-dated cheque still in
        // the received status. This is the state in which a clearing ledger can be chosen for
        // ClearPdc.
        if (receipt.Receipt.Status == "posted"
            && receipt.Cheque is { IsPdc: true, Status: "received" })
        {
            ViewBag.BankLedgers = await GetCashBankLedgersAsync(cancellationToken);
        }

        return View(receipt);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(long id, CancellationToken cancellationToken)
    {
        // Whether posting succeeds or fails, the user returns to Details, and the result is
        // carried in TempData.
        try
        {
            await receipts.PostReceiptAsync(id, currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "Receipt posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelBankingDocumentViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The reason entered by the user is passed to the service along with the acting user.
            await receipts.CancelReceiptAsync(model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Receipt cancelled.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Bounce(BounceChequeViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The acting user and the reason are passed to the service, which carries out the
            // bounce; this action only reports the outcome.
            await receipts.BounceReceiptChequeAsync(model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Cheque marked bounced.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ClearPdc(ClearChequeViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // Clearing works on the cheque id and the ledger picked on the Details page, while the
            // redirect uses model.Id, the receipt id.
            await receipts.ClearChequeReceiptAsync(model.ChequeId, model.ClearLedgerId, currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "PDC cleared.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    /// <summary>
    /// Turns the customer's outstanding invoices into allocation rows with no amount filled in,
    /// ready for the user to enter amounts. It relies on callers having already checked the company
    /// context.
    /// </summary>
    private async Task<List<AllocationRowViewModel>> BuildAllocationRowsAsync(long customerId, CancellationToken cancellationToken)
    {
        var open = await outstanding.ListCustomerOutstandingAsync(
            companyContext.CompanyId!.Value,
            companyContext.FinancialYearId!.Value,
            customerId,
            cancellationToken: cancellationToken);

        return open
            .Select(r => new AllocationRowViewModel
            {
                InvoiceId = r.Id,
                InvoiceNumber = r.InvoiceNumber,
                InvoiceDate = r.InvoiceDate,
                Outstanding = r.Outstanding,
            })
            .ToList();
    }

    /// <summary>
    /// Keeps only Cash and Bank ledgers from the company's full ledger list. The same list feeds
    /// the create form and the PDC clearing choice on Details.
    /// </summary>
    private async Task<IReadOnlyList<RenreRa.Application.DTOs.Masters.LedgerDto>> GetCashBankLedgersAsync(CancellationToken cancellationToken)
    {
        var all = await companySetup.ListLedgersAsync(companyContext.CompanyId!.Value, cancellationToken);
        return all
            .Where(l => l.LedgerType is LedgerType.Cash or LedgerType.Bank)
            .ToList();
    }

    /// <summary>
    /// Loads customers, payment modes and cash or bank ledgers for the selected company. It assumes
    /// a company is set, which every caller checks first.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        ViewBag.Customers = await masters.ListCustomersAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.PaymentModes = await masters.ListPaymentModesAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Ledgers = await GetCashBankLedgersAsync(cancellationToken);
    }
}
