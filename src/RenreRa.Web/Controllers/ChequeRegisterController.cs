/*
 * Shows the cheque register for the company in CompanyContext, filtered by direction, status and
 * the pdcOnly flag. Without a selected company it sends the user to the company list with an error
 * message.
 */
using RenreRa.Application.Interfaces;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:receipt.create")]
public sealed class ChequeRegisterController : Controller
{
    private readonly IBankReconciliationService _bankRec;
    private readonly CompanyContext _companyContext;

    public ChequeRegisterController(
        IBankReconciliationService bankRec,
        CompanyContext companyContext)
    {
        _bankRec = bankRec;
        _companyContext = companyContext;
    }

    public async Task<IActionResult> Index(
        string? direction,
        string? status,
        bool pdcOnly,
        CancellationToken cancellationToken)
    {
        // This check must come first, because CompanyId.Value below would throw when no company is
        // set.
        if (!_companyContext.CompanyId.HasValue)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }

        // The filters go back through ViewBag so the view can redisplay the current selection;
        // pdcOnly also switches the page title.
        ViewBag.Direction = direction;
        ViewBag.Status = status;
        ViewBag.PdcOnly = pdcOnly;
        ViewData["Title"] = pdcOnly ? "PDC Register" : "Cheque Register";
        var rows = await _bankRec.ListChequesAsync(
            _companyContext.CompanyId.Value, direction, status, pdcOnly, cancellationToken);
        return View(rows);
    }
}
