/*
 * Turns a JSON description of a table, posted in the "payload" form field, into an .xlsx file
 * download. The JSON is read without regard to property-name case into the private
 * ExcelExportPayload record. Invalid JSON, or missing headers or rows, gives a 400. Otherwise the
 * export service builds the workbook bytes, and the download name comes from the title.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenreRa.Application.Interfaces;

namespace RenreRa.Web.Controllers;

/// <summary>
/// Server-side Excel export.
///
/// The grid is client-side, so the page posts back its already rendered + filtered
/// rows rather than re-querying; this keeps the export WYSIWYG.
/// </summary>
[Authorize]
public sealed class ExportController : Controller
{
    private readonly IExcelExportService _excelExport;

    public ExportController(IExcelExportService excelExport)
    {
        _excelExport = excelExport;
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Excel([FromForm] string payload, CancellationToken cancellationToken)
    {
        ExcelExportPayload? parsed;
        try
        {
            parsed = System.Text.Json.JsonSerializer.Deserialize<ExcelExportPayload>(
                payload,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            return BadRequest("Malformed export payload.");
        }

        // Deserialize returns null for a JSON literal null, and properties left out of the JSON
        // leave the lists null, so both cases are rejected here.
        if (parsed?.Headers is null || parsed.Rows is null)
        {
            return BadRequest("Malformed export payload.");
        }

        var buffer = await _excelExport.BuildExcelBufferAsync(
            parsed.Title ?? "report",
            parsed.Headers,
            parsed.Rows,
            cancellationToken);

        // Each run of non-alphanumeric characters becomes one hyphen; for example, "Trial Balance
        // (Q1)" becomes "Trial-Balance-Q1-", then "trial-balance-q1".
        var safeName = System.Text.RegularExpressions.Regex.Replace(parsed.Title ?? "report", "[^a-zA-Z0-9]+", "-").ToLowerInvariant().Trim('-');
        // A title made only of symbols, such as "***", reduces to "-" and then to an empty string
        // after trimming, so it falls back to "report".
        if (string.IsNullOrEmpty(safeName)) safeName = "report";

        return File(
            buffer,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"{safeName}.xlsx");
    }

    /// <summary>
    /// JSON property names title, headers and rows bind to these constructor parameters in any
    /// letter case.
    /// </summary>
    private sealed record ExcelExportPayload(string? Title, List<string> Headers, List<List<string>> Rows);
}
