using ClosedXML.Excel;
using RenreRa.Application.Interfaces;

namespace RenreRa.Infrastructure.Services;

/// <summary>One-sheet .xlsx of an already rendered grid: title row, bold header row, then the text cells as sent.</summary>
public sealed class ExcelExportService : IExcelExportService
{
    public Task<byte[]> BuildExcelBufferAsync(string title, List<string> headers, List<List<string>> rows, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();
        // Sheet names are limited to 31 characters and may not hold : \ / ? * [ ].
        var sheetName = new string(title.Where(c => !":\\/?*[]".Contains(c)).ToArray()).Trim();
        var sheet = workbook.Worksheets.Add(string.IsNullOrEmpty(sheetName) ? "Report" : sheetName[..Math.Min(31, sheetName.Length)]);

        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        for (var c = 0; c < headers.Count; c++)
        {
            sheet.Cell(3, c + 1).Value = headers[c];
            sheet.Cell(3, c + 1).Style.Font.Bold = true;
        }
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < rows[r].Count; c++)
                sheet.Cell(r + 4, c + 1).Value = rows[r][c];
        sheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return Task.FromResult(stream.ToArray());
    }
}
