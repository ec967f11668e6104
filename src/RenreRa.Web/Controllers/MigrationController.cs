/*
 * Runs the data-migration workflow for the company and financial year chosen in CompanyContext,
 * and also runs certification suites. The class-level attributes require the migration.manage
 * permission and the migration_center license feature. A batch is created by New then Stage,
 * inspected with View, then validated, committed or rolled back. Each of those POST actions
 * redirects back to View for the batch id. Reconciliation compares posted totals with figures the
 * user enters. Actions that need a company or financial year redirect to the Company page when the
 * selection is missing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.DTOs.Migration;
using RenreRa.Application.Exceptions;
using RenreRa.Application.Interfaces;
using RenreRa.Domain.Enums;
using RenreRa.Web.Filters;
using RenreRa.Web.Models;
using RenreRa.Web.Services;

namespace RenreRa.Web.Controllers;

[Authorize(Policy = "permission:migration.manage")]
[RequireLicenseFeature("migration_center")]
public sealed class MigrationController : Controller
{
    private readonly IMigrationService _migration;
    private readonly IMigrationCertificationService _certification;
    private readonly CompanyContext _companyContext;
    private readonly ICurrentUser _currentUser;

    public MigrationController(IMigrationService migration, IMigrationCertificationService certification, CompanyContext companyContext, ICurrentUser currentUser)
    {
        _migration = migration;
        _certification = certification;
        _companyContext = companyContext;
        _currentUser = currentUser;
    }

    public async Task<IActionResult> Certification(CancellationToken cancellationToken)
    {
        var runs = await _certification.GetAllCertificationsAsync(cancellationToken);
        return View(runs);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CertificationRunCsv(CancellationToken cancellationToken)
    {
        // Unlike the other actions, this catches every Exception, so any failure of the suite ends
        // as an error message on the Certification page.
        try
        {
            var run = await _certification.RunCsvValidationSuiteAsync(_currentUser.UserId, cancellationToken);
            TempData["Success"] = $"CSV/Excel validation run complete: {run.CertificationStatus} ({run.DurationMs}ms).";
        }
        catch (Exception ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(Certification));
    }

    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Listing only needs a company, not a financial year.
        if (_companyContext.CompanyId is null)
        {
            TempData["Error"] = "Select a company first.";
            return RedirectToAction("Index", "Company");
        }
        var batches = await _migration.ListBatchesAsync(_companyContext.CompanyId.Value, cancellationToken);
        return View(batches);
    }

    [HttpGet]
    public IActionResult New(MigrationEntityType? entityType, string? error)
    {
        // Without an entityType in the query, GetValueOrDefault picks the enum's zero value. The
        // indexer then needs an entry for that type, whereas Template uses TryGetValue and answers
        // 404.
        var selected = entityType.GetValueOrDefault();
        return View(new NewMigrationViewModel
        {
            EntityType = selected,
            Template = MigrationTemplates.All[selected],
            ErrorMessage = error
        });
    }

    [HttpGet]
    public IActionResult Template(MigrationEntityType entityType)
    {
        if (!MigrationTemplates.All.TryGetValue(entityType, out var template))
        {
            return NotFound();
        }
        // Builds a two-line CSV from the header row and example row, joining fields as they are.
        // For example, headers [Code, Name] with example [1001, Cash] give
        // "Code,Name\n1001,Cash\n".
        var csv = string.Join(',', template.Headers) + "\n" + string.Join(',', template.Example) + "\n";
        // The download name is the enum member name in lower case followed by "-template.csv".
        return File(System.Text.Encoding.UTF8.GetBytes(csv), "text/csv", entityType.ToString().ToLowerInvariant() + "-template.csv");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Stage(MigrationEntityType entityType, string csvText, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // The spec's required and optional field names define which form inputs are read for the
        // column mapping.
        var spec = _migration.GetEntitySpec(entityType);
        var mapping = new Dictionary<string, string>();
        foreach (var field in spec.Required.Concat(spec.Optional))
        {
            // Each field is read from a form key prefixed with "map_". For example, field Name
            // reads "map_Name", and a value of "Account Name" gives mapping["Name"] = "Account
            // Name".
            var value = Request.Form["map_" + field].ToString();
            // Empty selections are left out, so unmapped fields have no key in the mapping at all.
            if (!string.IsNullOrEmpty(value))
            {
                mapping[field] = value;
            }
        }

        try
        {
            var result = await _migration.StageBatchAsync(new StageMigrationBatchRequest
            {
                CompanyId = _companyContext.CompanyId.Value,
                FinancialYearId = _companyContext.FinancialYearId.Value,
                EntityType = entityType,
                CsvText = csvText,
                Mapping = mapping
            }, _currentUser.UserId, cancellationToken);
            // nameof(View) names the View action below, which opens the new batch.
            return RedirectToAction(nameof(View), new { id = result.BatchId });
        }
        catch (AccountingException ex)
        {
            // Goes back to the form with the entity type and error message in the query, which New
            // puts into ErrorMessage. The CSV text is not carried back. Other exception types
            // propagate.
            return RedirectToAction(nameof(New), new { entityType, error = ex.Message });
        }
    }

    public async Task<IActionResult> View(long id, CancellationToken cancellationToken)
    {
        // The batch is looked up by id alone, without the CompanyContext selection.
        var preview = await _migration.GetBatchPreviewAsync(id, cancellationToken);
        // View(preview) resolves to the base Controller.View(object) overload, not to this action.
        // A missing batch gives 404.
        return preview is null ? NotFound() : View(preview);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Validate(long id, CancellationToken cancellationToken)
    {
        // There is no try/catch here, so a failure in validation propagates instead of becoming a
        // TempData message.
        var result = await _migration.ValidateBatchAsync(id, cancellationToken);
        TempData["Success"] = $"Validated: {result.Successful} OK, {result.Failed} error(s), {result.WarningCount} warning(s).";
        return RedirectToAction(nameof(View), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Commit(long id, bool skipErrorRows, CancellationToken cancellationToken)
    {
        try
        {
            // skipErrorRows binds to false when the form omits it, and the service decides what
            // happens to rows with errors.
            var result = await _migration.CommitBatchAsync(id, _currentUser.UserId, skipErrorRows, cancellationToken);
            TempData["Success"] = $"Committed {result.Committed} record(s), {result.FailedNow} failed.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(View), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Rollback(long id, CancellationToken cancellationToken)
    {
        try
        {
            // Undoing the commit is left entirely to the service; the page only shows the outcome.
            await _migration.RollbackBatchAsync(id, _currentUser.UserId, cancellationToken);
            TempData["Success"] = "Migration batch rolled back.";
        }
        catch (AccountingException ex) { TempData["Error"] = ex.Message; }
        return RedirectToAction(nameof(View), new { id });
    }

    [HttpGet]
    public async Task<IActionResult> Reconciliation(
        long id, decimal? trialBalanceDebit, decimal? trialBalanceCredit,
        decimal? receivables, decimal? payables, CancellationToken cancellationToken)
    {
        if (_companyContext.CompanyId is null || _companyContext.FinancialYearId is null)
        {
            TempData["Error"] = "Select a company and financial year first.";
            return RedirectToAction("Index", "Company");
        }

        // The filter is echoed back through ViewBag so the form can be refilled with the values
        // just entered.
        ViewBag.BatchId = id;
        ViewBag.Filter = new ReconciliationFilterViewModel
        {
            BatchId = id, TrialBalanceDebit = trialBalanceDebit, TrialBalanceCredit = trialBalanceCredit,
            Receivables = receivables, Payables = payables
        };
        // Only the debit total decides whether to run the comparison. For example, ?id=5 shows an
        // empty form, while ?id=5&trialBalanceDebit=1000 calls the service with the other totals
        // still null.
        if (trialBalanceDebit is null)
        {
            // The cast selects View(object) with a null model. A bare null would bind to
            // View(string) and be taken as a view name.
            return View((object?)null);
        }

        var rows = await _migration.GetReconciliationAsync(
            _companyContext.CompanyId.Value, _companyContext.FinancialYearId.Value,
            new SourceTotals
            {
                TrialBalanceDebit = trialBalanceDebit,
                TrialBalanceCredit = trialBalanceCredit,
                Receivables = receivables,
                Payables = payables
            }, cancellationToken);
        return View(rows);
    }
}
