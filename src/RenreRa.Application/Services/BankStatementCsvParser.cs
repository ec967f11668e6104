using System.Globalization;
using System.Text;
using RenreRa.Application.DTOs.Banking;

namespace RenreRa.Application.Services;

/// <summary>Headers in file order; each row maps a header to its cell (a short row lacks the missing headers).</summary>
public sealed record ParsedCsv(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

/// <summary>CSV with a header row (quoted fields, "" escapes, line breaks inside quotes), used for bank statements and migration files.</summary>
public static class BankStatementCsvParser
{
    private static readonly string[] DateFormats =
    [
        "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "dd-MMM-yyyy", "d-MMM-yyyy",
        "dd MMM yyyy", "d MMM yyyy", "dd/MM/yy", "dd-MM-yy", "dd-MMM-yy", "yyyy/MM/dd", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss",
    ];

    public static ParsedCsv Parse(string csvText)
    {
        var records = ReadRecords(csvText.TrimStart('\uFEFF')).Where(r => r.Any(f => !string.IsNullOrWhiteSpace(f))).ToList();
        if (records.Count == 0) return new ParsedCsv([], []);
        var headers = records[0].Select(h => h.Trim()).ToList();
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var record in records.Skip(1))
        {
            var row = new Dictionary<string, string>();
            for (var i = 0; i < headers.Count && i < record.Count; i++) row.TryAdd(headers[i], record[i]);
            rows.Add(row);
        }
        return new ParsedCsv(headers, rows);
    }

    /// <summary>
    /// Reads the mapped columns of one row. A date that matches none of the known formats gives a
    /// null TxnDate, and the importer skips that row; blank or unreadable amounts count as zero.
    /// </summary>
    public static MappedStatementRow ApplyMapping(IReadOnlyDictionary<string, string> row, BankColumnMapping mapping)
    {
        string? Cell(string? column) =>
            !string.IsNullOrEmpty(column) && row.TryGetValue(column, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        return new MappedStatementRow(ParseDate(Cell(mapping.DateCol)), ParseDate(Cell(mapping.ValueDateCol)), Cell(mapping.DescriptionCol),
            Cell(mapping.ReferenceCol) ?? string.Empty, ParseAmount(Cell(mapping.DebitCol)) ?? 0m, ParseAmount(Cell(mapping.CreditCol)) ?? 0m,
            ParseAmount(Cell(mapping.BalanceCol)));
    }

    private static DateOnly? ParseDate(string? text) =>
        text is not null && DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
            ? DateOnly.FromDateTime(d) : null;

    /// <summary>Thousands separators, spaces and the rupee sign are ignored: "1,23,456.78" reads as 123456.78.</summary>
    private static decimal? ParseAmount(string? text) =>
        text is not null && decimal.TryParse(text.Replace(",", "").Replace("₹", "").Replace(" ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    private static List<List<string>> ReadRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString()); field.Clear();
                records.Add(record); record = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || record.Count > 0) { record.Add(field.ToString()); records.Add(record); }
        return records;
    }
}
