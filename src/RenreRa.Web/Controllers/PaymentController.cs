/*
 * Handles supplier payments in the MVC web app: listing, creating, posting, cancelling, bouncing
 * cheques, clearing post-dated cheques and printing cheques. Index and both Create actions need a
 * company and financial year from CompanyContext and send the user to company selection without
 * them. The other actions read that context with ! or not at all. Create fills allocation rows
 * from the supplier's outstanding invoices and puts dropdown lists in ViewBag, which must be
 * reloaded every time the form is shown again. Each state-changing action catches
 * AccountingException, stores its message in TempData and redirects to Details.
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
/// This one policy covers every action in the controller, read-only ones such as Index and Details
/// included.
/// </summary>
[Authorize(Policy = "permission:payment.create")]
public sealed class PaymentController : Controller
{
    private readonly IPaymentService payments;
    private readonly IOutstandingService outstanding;
    private readonly IMasterDataService masters;
    private readonly ICompanySetupService companySetup;
    private readonly IStatutoryService statutory;
    private readonly IChequePrintService chequePrint;
    private readonly CompanyContext companyContext;
    private readonly ICurrentUser currentUser;
    /// <summary>
    /// Supplies the default payment date for a new payment form, in place of the system clock.
    /// </summary>
    private readonly WorkingDateContext workingDate;

    public PaymentController(
        IPaymentService payments,
        IOutstandingService outstanding,
        IMasterDataService masters,
        ICompanySetupService companySetup,
        IStatutoryService statutory,
        IChequePrintService chequePrint,
        CompanyContext companyContext,
        ICurrentUser currentUser,
        WorkingDateContext workingDate)
    {
        this.payments = payments;
        this.outstanding = outstanding;
        this.masters = masters;
        this.companySetup = companySetup;
        this.statutory = statutory;
        this.chequePrint = chequePrint;
        this.companyContext = companyContext;
        this.currentUser = currentUser;
        this.workingDate = workingDate;
    }

    /// <summary>
    /// The status filter goes to the service unchanged and is echoed in ViewBag.StatusFilter, so
    /// the view can keep showing the chosen filter.
    /// </summary>
    public async Task<IActionResult> Index(string? status, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }
        var list = await payments.ListPaymentsAsync(
            companyContext.CompanyId.Value, companyContext.FinancialYearId.Value, status, cancellationToken);
        ViewBag.StatusFilter = status;
        return View(list);
    }

    [HttpGet]
    public async Task<IActionResult> Create(long? supplierId, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }
        // Allocation rows are prefilled only when a supplierId arrives in the query string, for
        // example when the form is reloaded after the supplier is picked.
        var model = new CreatePaymentViewModel { SupplierLedgerId = supplierId, PaymentDate = workingDate.Today };
        if (supplierId.HasValue)
            model.Allocations = await BuildAllocationRowsAsync(supplierId.Value, cancellationToken);

        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreatePaymentViewModel model, CancellationToken cancellationToken)
    {
        if (!companyContext.CompanyId.HasValue || !companyContext.FinancialYearId.HasValue)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }
        // These manual checks add errors that make ModelState invalid, and the !.Value
        // dereferences in the request below depend on them having passed.
        if (!model.SupplierLedgerId.HasValue) ModelState.AddModelError(nameof(model.SupplierLedgerId), "Choose a supplier.");
        if (!model.PaymentModeId.HasValue) ModelState.AddModelError(nameof(model.PaymentModeId), "Choose a payment mode.");
        if (!model.PaymentLedgerId.HasValue) ModelState.AddModelError(nameof(model.PaymentLedgerId), "Choose a Cash/Bank ledger.");

        if (ModelState.IsValid)
        {
            try
            {
                // A lifted comparison with null is false, so rows with a null, zero or negative
                // Amount are dropped. For rows 500, null and 0, only the 500 row is sent, and the
                // ?? 0 fallback never takes effect.
                var allocations = model.Allocations
                    .Where(a => a.Amount > 0)
                    .Select(a => new PaymentAllocationInput { PurchaseInvoiceId = a.InvoiceId, Amount = a.Amount ?? 0 })
                    .ToList();

                // The user id is read with !.Value, so this relies on the authorization policy
                // having produced a user with an id. An exception other than AccountingException
                // would not be caught here.
                var created = await payments.CreatePaymentAsync(new CreatePaymentRequest
                {
                    CompanyId = companyContext.CompanyId.Value,
                    FinancialYearId = companyContext.FinancialYearId.Value,
                    PaymentDate = model.PaymentDate,
                    SupplierLedgerId = model.SupplierLedgerId!.Value,
                    PaymentModeId = model.PaymentModeId!.Value,
                    PaymentLedgerId = model.PaymentLedgerId!.Value,
                    IsPdc = model.IsPdc,
                    Amount = model.Amount,
                    ReferenceNumber = model.ReferenceNumber,
                    ChequeNumber = model.ChequeNumber,
                    ChequeDate = model.ChequeDate,
                    ChequeBankName = model.ChequeBankName,
                    Narration = model.Narration,
                    Allocations = allocations
                }, currentUser.UserId!.Value, cancellationToken);

                // Posting is a separate call made after the draft has been saved. If posting
                // fails, the draft still exists, so the user goes to Details with an error instead
                // of returning to a form that would create a duplicate.
                if (model.PostImmediately)
                {
                    try
                    {
                        // Default options are used here, so no TDS section is applied. A TDS
                        // section can only be chosen when posting from the Details page.
                        await payments.PostPaymentAsync(created.Id, currentUser.UserId!.Value, new PostPaymentOptions(), cancellationToken);
                        TempData["Success"] = "Payment created and posted.";
                    }
                    catch (AccountingException ex)
                    {
                        TempData["Error"] = $"Payment created as a draft, but posting failed: {ex.Message}";
                    }
                }
                else
                {
                    TempData["Success"] = "Payment created as a draft.";
                }
                return RedirectToAction(nameof(Details), new { id = created.Id });
            }
            catch (AccountingException ex)
            {
                // A failed creation keeps the user on the form and shows the message as a
                // model-level error rather than against one field.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // The dropdown data lives in ViewBag and not in the model, so it is lost between requests
        // and must be loaded again before the form is shown.
        await PopulateDropdownsAsync(cancellationToken);
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        // An unknown id returns 404. Details does not check the company context, yet the draft
        // branch reads CompanyId with !.
        var payment = await payments.GetPaymentWithAllocationsAsync(id, cancellationToken);
        if (payment is null)
            return NotFound();

        // PDC still "issued" (not deposited) — lets the user pick which bank account the cheque is cleared to.
        if (payment.Payment.Status == "posted" && payment.Cheque is { IsPdc: true, Status: "issued" })
            ViewBag.BankLedgers = await GetCashBankLedgersAsync(cancellationToken);

        // TDS sections are loaded only for drafts, because the Post form that sends TdsSectionId
        // is used only on a draft.
        if (payment.Payment.Status == "draft")
            ViewBag.TdsSections = await statutory.ListTdsSectionsAsync(companyContext.CompanyId!.Value, true, cancellationToken);

        return View(payment);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Post(PostPaymentViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The TDS section chosen on the Details page is passed through PostPaymentOptions, and
            // a null value leaves it unset.
            await payments.PostPaymentAsync(model.Id, currentUser.UserId!.Value,
                new PostPaymentOptions { TdsSectionId = model.TdsSectionId }, cancellationToken);
            TempData["Success"] = "Payment posted.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }
        // Success and failure both redirect to Details, and the TempData message set above tells
        // the user which one happened.
        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(CancelBankingDocumentViewModel model, CancellationToken cancellationToken)
    {
        try
        {
            // The reason is passed to the service as given. Any rule that it must not be empty is
            // left to the service.
            await payments.CancelPaymentAsync(model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
            TempData["Success"] = "Payment cancelled.";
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
            await payments.BouncePaymentChequeAsync(model.Id, currentUser.UserId!.Value, model.Reason, cancellationToken);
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
            // The service is given the cheque id and the ledger to clear it to. The redirect uses
            // model.Id, so the form must send both the cheque id and the payment id.
            await payments.ClearChequePaymentAsync(model.ChequeId, model.ClearLedgerId, currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = "PDC cleared.";
        }
        catch (AccountingException ex)
        {
            TempData["Error"] = ex.Message;
        }
        return RedirectToAction(nameof(Details), new { id = model.Id });
    }

    private async Task<List<AllocationRowViewModel>> BuildAllocationRowsAsync(long supplierId, CancellationToken cancellationToken)
    {
        // Each outstanding purchase invoice of this supplier in the current company and year
        // becomes one row. Amount is left unset so the user enters how much of the payment goes to
        // that invoice.
        var rows = await outstanding.ListSupplierOutstandingAsync(
            companyContext.CompanyId!.Value, companyContext.FinancialYearId!.Value, supplierId, false, null, cancellationToken);
        return rows.Select(r => new AllocationRowViewModel
        {
            InvoiceId = r.Id,
            InvoiceNumber = r.InvoiceNumber,
            InvoiceDate = r.InvoiceDate,
            Outstanding = r.Outstanding
        }).ToList();
    }

    private async Task<IReadOnlyList<RenreRa.Application.DTOs.Masters.LedgerDto>> GetCashBankLedgersAsync(CancellationToken cancellationToken)
    {
        var all = await companySetup.ListLedgersAsync(companyContext.CompanyId!.Value, cancellationToken);
        // Only ledgers of type Cash or Bank are kept. The same list serves as the payment ledger
        // dropdown and as the target bank list when a PDC is cleared.
        return all.Where(l => l.LedgerType is LedgerType.Cash or LedgerType.Bank).ToList();
    }

    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
    {
        // All three lists are scoped to the current company, so CompanyId must be set before this
        // is called.
        ViewBag.Suppliers = await masters.ListSuppliersAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.PaymentModes = await masters.ListPaymentModesAsync(companyContext.CompanyId!.Value, cancellationToken);
        ViewBag.Ledgers = await GetCashBankLedgersAsync(cancellationToken);
    }

    // Cheque print: fills the shared cheque print page with the payment's data.
    // A payment with no layout configured for its bank ledger is a user-facing redirect, not an exception.
    public async Task<IActionResult> Cheque(long id, CancellationToken cancellationToken)
    {
        var payment = await payments.GetPaymentWithAllocationsAsync(id, cancellationToken);
        if (payment is null)
            return NotFound();

        // The print layout is looked up by the payment's cash or bank ledger, so each bank account
        // can have its own cheque layout.
        var config = await chequePrint.GetConfigAsync(payment.Payment.PaymentLedgerId, cancellationToken);
        if (config is null)
        {
            TempData["Error"] = "No cheque print layout is configured for this payment's bank ledger yet.";
            return RedirectToAction(nameof(Details), new { id });
        }

        var viewModel = new ChequePrintViewModel
        {
            Config = config,
            PayeeName = payment.Payment.SupplierName,
            Amount = payment.Payment.Amount,
            PaymentDate = payment.Payment.PaymentDate,
            IsSample = false,
            Title = $"Cheque — {payment.Payment.PaymentNumber ?? payment.Payment.Id.ToString()}"
        };

        // The full path is given because the print page is shared with other controllers and is
        // not under this controller's views folder.
        return View("~/Views/Shared/ChequePrint.cshtml", viewModel);
    }

}
