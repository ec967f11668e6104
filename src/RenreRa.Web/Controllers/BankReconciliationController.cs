/*
 * Runs the web pages for bank statement import, reconciliation and the cheque registers of the
 * company held in CompanyContext, handing all work to IBankReconciliationService and
 * ICompanySetupService. Import shows the form, and Preview posts the pasted CSV and column mapping
 * back into the same Import view with a preview attached. Commit imports the statement, can save
 * the mapping, and redirects to Reconcile for that ledger. Reconcile loads the report and
 * statement lines. Each line action posts back and redirects to Reconcile for the same ledger,
 * passing its outcome through TempData["Success"] or TempData["Error"].
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Application.DTOs.Banking;
using RenreRa.Domain.Enums;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>
/// This policy covers every action here, so the reconciliation, matching and register pages need
/// the same permission as receipt creation.
/// </summary>
[Authorize(Policy = "permission:receipt.create")]
public sealed class BankReconciliationController : Controller
{
    /// <summary>
    /// All four dependencies come from the constructor. CompanyContext supplies the selected
    /// company and financial year, and ICurrentUser supplies the user id recorded on imports,
    /// auto-matching and bank charges.
    /// </summary>
    private readonly IBankReconciliationService _bankRec;
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public BankReconciliationController(IBankReconciliationService bankRec, ICompanySetupService companySetup, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _bankRec = bankRec;
        _companySetup = companySetup;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    [HttpGet]
    public async Task<IActionResult> Import(long? bankLedgerId, CancellationToken cancellationToken)
    {
        // This company guard is repeated across most actions because every service call below is
        // scoped by CompanyId.
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        await PopulateImportDropdownsAsync(cancellationToken);
        return View(new ImportStatementViewModel { BankLedgerId = bankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Preview(ImportStatementViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // These errors make ModelState invalid, so the preview is skipped and the form is shown
        // again with the messages.
        if (!model.BankLedgerId.HasValue) ModelState.AddModelError(nameof(model.BankLedgerId), "Choose a bank ledger.");
        if (string.IsNullOrWhiteSpace(model.CsvText)) ModelState.AddModelError(nameof(model.CsvText), "Paste or choose a CSV file.");

        if (ModelState.IsValid)
        {
            var mapping = ToMapping(model.Mapping);
            // The null-forgiving operator relies on the blank-text check above, which stops this
            // line running without CSV text. The third argument is fixed at 20.
            ViewBag.Preview = _bankRec.PreviewImport(model.CsvText!, mapping, 20);
        }
        // ViewBag does not survive between requests, so the ledger and mapping lists are reloaded
        // on both the valid and the invalid path before the Import view is reused.
        await PopulateImportDropdownsAsync(cancellationToken);
        return View("Import", model);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Commit(CommitImportViewModel model, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // Commit checks no ModelState and converts the mapping before the try, so only the service
        // calls are covered by the AccountingException handler.
        var mapping = ToMapping(model.Mapping);
        try
        {
            // If UserId is null, .Value throws InvalidOperationException, and the catch below does
            // not handle that type.
            var result = await _bankRec.ImportStatementAsync(_companyContext.CompanyId.Value, model.BankLedgerId, model.CsvText, mapping, _currentUser.UserId!.Value, cancellationToken);
            // The mapping is saved only after a successful import and only when a name is given.
            // If saving throws AccountingException, the rows are already imported but the user is
            // sent back to Import with the error.
            if (model.SaveMapping && !string.IsNullOrWhiteSpace(model.MappingName))
                await _bankRec.SaveImportMappingAsync(_companyContext.CompanyId.Value, new SaveBankImportMappingRequest { BankLedgerId = model.BankLedgerId, Name = model.MappingName!, Mapping = mapping }, cancellationToken);
            // For example, a result of Inserted 12 and DuplicatesSkipped 3 shows "Imported 12
            // row(s) (3 duplicate(s) skipped)."
            TempData["Success"] = $"Imported {result.Inserted} row(s) ({result.DuplicatesSkipped} duplicate(s) skipped).";
            return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; return RedirectToAction(nameof(Import), new { bankLedgerId = model.BankLedgerId }); }
    }

    [HttpGet]
    public async Task<IActionResult> Reconcile(long? bankLedgerId, CancellationToken cancellationToken)
    {
        // Reconcile also needs a financial year, because the report below is requested for
        // CompanyId and FinancialYearId together.
        if (!_companyContext.CompanyId.HasValue || !_companyContext.FinancialYearId.HasValue) { TempData["Error"] = "Select a company and financial year first."; return RedirectToAction("Index", "Company"); }
        var bankLedgers = await GetBankLedgersAsync(cancellationToken);
        ViewBag.BankLedgers = bankLedgers;
        // Without an explicit ledger, the page falls back to the first bank ledger in the order
        // ListLedgersAsync returns. If the company has no bank ledger, the view renders with no
        // report or lines.
        var resolvedBankLedgerId = bankLedgerId ?? bankLedgers.FirstOrDefault()?.Id;
        ViewBag.BankLedgerId = resolvedBankLedgerId;
        if (!resolvedBankLedgerId.HasValue) return View();

        // The report date is today's date taken from the server's local clock.
        ViewBag.Report = await _bankRec.GetReconciliationReportAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, resolvedBankLedgerId.Value, DateOnly.FromDateTime(DateTime.Today), cancellationToken);
        ViewBag.Lines = await _bankRec.ListStatementLinesAsync(_companyContext.CompanyId.Value, resolvedBankLedgerId.Value, null, cancellationToken);
        return View();
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> AutoMatch(long bankLedgerId, CancellationToken cancellationToken)
    {
        // Unlike the GET actions, AutoMatch has no company guard. A missing CompanyId or UserId
        // throws InvalidOperationException, which the AccountingException catch does not handle.
        try { var r = await _bankRec.AutoMatchAsync(_companyContext.CompanyId!.Value, bankLedgerId, _currentUser.UserId!.Value, cancellationToken); TempData["Success"] = $"Checked {r.Checked} line(s), {r.Suggested} suggested match(es)."; }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Confirm(BankLineActionViewModel model, CancellationToken cancellationToken)
    {
        // The service receives only LineId. BankLedgerId from the form is used only to choose
        // which ledger the redirect shows.
        try { await _bankRec.ConfirmMatchAsync(model.LineId, cancellationToken); TempData["Success"] = "Match confirmed."; }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> ManualMatch(ManualMatchLineViewModel model, CancellationToken cancellationToken)
    {
        try { await _bankRec.ManualMatchAsync(model.LineId, model.VoucherId, cancellationToken); TempData["Success"] = "Line matched."; }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Exclude(BankLineActionViewModel model, CancellationToken cancellationToken)
    {
        // Exclude has no try/catch, so any exception from the service escapes the action instead
        // of becoming a TempData error.
        await _bankRec.ExcludeLineAsync(model.LineId, cancellationToken);
        TempData["Success"] = "Line excluded.";
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Unmatch(BankLineActionViewModel model, CancellationToken cancellationToken)
    {
        // Unmatch has no try/catch either, so a service exception escapes here as it does in
        // Exclude.
        await _bankRec.UnmatchLineAsync(model.LineId, cancellationToken);
        TempData["Success"] = "Line unmatched.";
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> BankCharge(BankLineActionViewModel model, CancellationToken cancellationToken)
    {
        // The current user id is passed with the line id so the service can record the charge
        // against that user.
        try { await _bankRec.RecordBankChargeFromLineAsync(model.LineId, _currentUser.UserId!.Value, cancellationToken); TempData["Success"] = "Bank charge recorded."; }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Reconcile), new { bankLedgerId = model.BankLedgerId });
    }

    [HttpGet]
    public async Task<IActionResult> ChequeRegister(string? direction, string? status, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // ChequeRegister filters by both direction and status and passes false as the fourth
        // argument. PdcRegister below passes true and no status.
        var rows = await _bankRec.ListChequesAsync(_companyContext.CompanyId.Value, direction, status, false, cancellationToken);
        ViewBag.Filter = new ChequeRegisterFilterViewModel { Direction = direction, Status = status };
        return View(rows);
    }

    [HttpGet]
    public async Task<IActionResult> PdcRegister(string? direction, CancellationToken cancellationToken)
    {
        if (!_companyContext.CompanyId.HasValue) { TempData["Error"] = "Select a company first."; return RedirectToAction("Index", "Company"); }
        // This register passes null for status and true for the fourth argument, and its filter
        // model therefore carries only Direction.
        var rows = await _bankRec.ListChequesAsync(_companyContext.CompanyId.Value, direction, null, true, cancellationToken);
        ViewBag.Filter = new ChequeRegisterFilterViewModel { Direction = direction };
        return View(rows);
    }

    /// <summary>
    /// This copies the column fields one to one, so a column added to the view model has no effect
    /// on parsing until it is also copied here.
    /// </summary>
    private static BankColumnMapping ToMapping(BankColumnMappingViewModel model) => new()
    {
        DateCol = model.DateCol, ValueDateCol = model.ValueDateCol, DescriptionCol = model.DescriptionCol, ReferenceCol = model.ReferenceCol, DebitCol = model.DebitCol, CreditCol = model.CreditCol, BalanceCol = model.BalanceCol
    };

    /// <summary>
    /// The company's full ledger list is fetched and filtered in memory to LedgerType.Bank, keeping
    /// the service's order. CompanyId!.Value throws InvalidOperationException when no company is
    /// selected, so callers check the company first.
    /// </summary>
    private async Task<IReadOnlyList<Application.DTOs.Masters.LedgerDto>> GetBankLedgersAsync(CancellationToken cancellationToken)
    {
        var ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
        return ledgers.Where(l => l.LedgerType == LedgerType.Bank).ToList();
    }

    /// <summary>
    /// Import and Preview both call this after their company guard, because it reads CompanyId
    /// without checking it.
    /// </summary>
    private async Task PopulateImportDropdownsAsync(CancellationToken cancellationToken)
    {
        ViewBag.BankLedgers = await GetBankLedgersAsync(cancellationToken);
        ViewBag.Mappings = await _bankRec.ListImportMappingsAsync(_companyContext.CompanyId!.Value, cancellationToken);
    }
}
