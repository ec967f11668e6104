namespace RenreRa.Application.Interfaces;

public interface IExcelExportService
{
    /// <summary>Builds an .xlsx workbook of one sheet from an already rendered grid of text cells.</summary>
    Task<byte[]> BuildExcelBufferAsync(string title, List<string> headers, List<List<string>> rows, CancellationToken cancellationToken = default);
}
