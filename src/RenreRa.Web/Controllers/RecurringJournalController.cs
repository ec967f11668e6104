/*
 * Manages recurring journal templates for the company and financial year chosen in CompanyContext:
 * it lists them, builds a create form, turns the posted rows into a creation request, shows one
 * template with its runs, and generates the next occurrence on demand. Index and both Create
 * actions send the user to the company page while either context id is missing. IJournalService
 * does the storage and the occurrence logic. Dropdown data travels in ViewBag, so it is reloaded
 * every time the create form is rendered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Accounting;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

/// <summary>Defines recurring journal templates and generates occurrences on demand.</summary>
[Authorize(Policy = "permission:voucher.create")]
public sealed class RecurringJournalController : Controller
{
    private readonly IJournalService _journal;
    private readonly ICompanySetupService _companySetup;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Number of empty rows on a new form; after a failed post the list is padded back up to this
    /// count but never trimmed.
    /// </summary>
    private const int BlankEntryRows = 6;

    public RecurringJournalController(
        IJournalService journal,
        ICompanySetupService companySetup,
        CompanyContext companyContext,
        ICurrentUser currentUser)
    {
        _journal = journal;
        _companySetup = companySetup;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // The company and year are read from the context, never from the request, so only the
        // selected company's templates are listed.
        var templates = await _journal.ListRecurringJournalsAsync(_companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value, cancellationToken);
        return View(templates);
    }

    [HttpGet]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // PopulateDropdownsAsync dereferences CompanyId, so it has to run after the context check
        // above.
        await PopulateDropdownsAsync(cancellationToken);
        var model = new CreateRecurringJournalViewModel();
        for (var i = 0; i < BlankEntryRows; i++)
        {
            model.Entries.Add(new RecurringJournalEntryRowViewModel());
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateRecurringJournalViewModel model, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // Rows with no ledger or with a missing, zero or negative amount are dropped without a
        // message. For example, six rows with two filled in yield two inputs. A null Amount fails
        // the lifted "> 0" test, so the "?? 0" fallback is never reached.
        var rows = model.Entries
            .Where(e => e.LedgerId.HasValue && e.Amount > 0)
            .Select(e => new JournalEntryInput
            {
                LedgerId = e.LedgerId!.Value,
                EntryType = e.EntryType,
                Amount = e.Amount ?? 0
            })
            .ToList();

        // Only the count of usable rows is checked here; debits and credits are not compared in
        // this method.
        if (rows.Count < 2)
        {
            ModelState.AddModelError(string.Empty, "A recurring journal needs at least two entry lines with a ledger and amount.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                var request = new CreateRecurringJournalRequest
                {
                    CompanyId = _companyContext.CompanyId.Value,
                    FinancialYearId = _companyContext.FinancialYearId.Value,
                    Name = model.Name,
                    Frequency = model.Frequency,
                    StartDate = model.StartDate,
                    EndDate = model.EndDate,
                    AutoPost = model.AutoPost,
                    Narration = model.Narration,
                    TemplateEntries = rows
                };

                // The returned id of the new template drives the redirect to Details.
                var id = await _journal.CreateRecurringJournalAsync(request, _currentUser.UserId!.Value, cancellationToken);
                TempData["Success"] = $"Recurring journal \"{model.Name}\" created.";
                return RedirectToAction(nameof(Details), new { id });
            }
            catch (AccountingException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }

        // ViewBag does not survive between requests, so the ledger list is loaded again before the
        // form is redisplayed.
        await PopulateDropdownsAsync(cancellationToken);
        while (model.Entries.Count < BlankEntryRows)
        {
            model.Entries.Add(new RecurringJournalEntryRowViewModel());
        }
        return View(model);
    }

    public async Task<IActionResult> Details(long id, CancellationToken cancellationToken)
    {
        var template = await _journal.GetRecurringJournalWithRunsAsync(id, cancellationToken);
        if (template is null)
        {
            // The service returns null for an unknown id, which becomes a 404.
            return NotFound();
        }

        return View(template);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Generate(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Each post creates one occurrence. The message shows its run date as day, short month
            // name and four-digit year, and says whether it was posted or kept as a draft.
            var result = await _journal.GenerateNextOccurrenceAsync(id, _currentUser.UserId!.Value, cancellationToken);
            TempData["Success"] = $"Occurrence for {result.RunDate:dd-MMM-yyyy} generated{(result.Posted ? " and posted" : " as a draft")}.";
        }
        catch (AccountingException ex)
        {
            // Both outcomes end in a redirect, so the message goes to TempData rather than
            // ModelState.
            TempData["Error"] = ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    /// <summary>
    /// Fills ViewBag.Ledgers with every ledger of the current company for the entry-row dropdowns.
    /// </summary>
    private async Task PopulateDropdownsAsync(CancellationToken cancellationToken)
        => ViewBag.Ledgers = await _companySetup.ListLedgersAsync(_companyContext.CompanyId!.Value, cancellationToken);
}
