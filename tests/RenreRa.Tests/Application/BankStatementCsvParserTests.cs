/*
 * Checks the bank statement CSV parser on one sample that has quoted fields with embedded commas
 * and doubled quotes, mixed CRLF and LF endings, a blank line, three date layouts, an unreadable
 * date and a short row.
 */
using RenreRa.Application.DTOs.Banking;
using RenreRa.Application.Services;
using Xunit;

namespace RenreRa.Tests.Application;

public class BankStatementCsvParserTests
{
    private const string Csv =
        "Date,Narration,Ref,Withdrawal,Deposit,Balance\r\n" +
        "05/07/2024,\"NEFT, ACME \"\"Traders\"\"\",N123,\"1,25,000.50\",,\"2,00,000.00\"\r\n" +
        "\r\n" +
        "2024-07-06,Interest,,,45.10,200045.10\n" +
        "not a date,Bad row,X1,10,,\n" +
        "07-07-2024,Short row";

    private static readonly BankColumnMapping Mapping = new()
    {
        DateCol = "Date", DescriptionCol = "Narration", ReferenceCol = "Ref", DebitCol = "Withdrawal", CreditCol = "Deposit", BalanceCol = "Balance",
    };

    [Fact]
    public void Parses_quoted_fields_into_one_dictionary_per_row()
    {
        var parsed = BankStatementCsvParser.Parse(Csv);

        Assert.Equal(["Date", "Narration", "Ref", "Withdrawal", "Deposit", "Balance"], parsed.Headers);
        // Five data lines yield four rows, because the blank line produces none.
        Assert.Equal(4, parsed.Rows.Count);
        Assert.Equal("NEFT, ACME \"Traders\"", parsed.Rows[0]["Narration"]);
        // The short row has only two fields, so the later headers get no key at all.
        Assert.False(parsed.Rows[3].ContainsKey("Ref"));
    }

    [Fact]
    public void Maps_dates_and_amounts_and_leaves_a_bad_date_null()
    {
        var rows = BankStatementCsvParser.Parse(Csv).Rows.Select(r => BankStatementCsvParser.ApplyMapping(r, Mapping)).ToList();

        // Grouped amounts such as "1,25,000.50" parse to 125000.50. A blank debit or credit cell
        // maps to 0, and an empty Ref maps to an empty string.
        Assert.Equal(new MappedStatementRow(new DateOnly(2024, 7, 5), null, "NEFT, ACME \"Traders\"", "N123", 125000.50m, 0m, 200000m), rows[0]);
        Assert.Equal(new MappedStatementRow(new DateOnly(2024, 7, 6), null, "Interest", "", 0m, 45.10m, 200045.10m), rows[1]);
        // An unreadable date gives a null TxnDate instead of failing the row.
        Assert.Null(rows[2].TxnDate);
        // When the Balance key is absent, balance maps to null, while debit and credit still map
        // to 0.
        Assert.Equal(new MappedStatementRow(new DateOnly(2024, 7, 7), null, "Short row", "", 0m, 0m, null), rows[3]);
    }
}
