/*
 * Spells a decimal amount as rupees and paise in words, splitting the whole part into crore, lakh,
 * thousand, hundred and below-hundred groups.
 */
namespace RenreRa.Web.Extensions;

/// <summary>
/// Writes a rupee amount in words with Indian grouping (thousand, lakh, crore), as printed on a cheque.
/// </summary>
public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen"
    ];

    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    public static string ToRupeesInWords(this decimal amount)
    {
        // The sign is dropped and paise are rounded half away from zero. Example: -125000.505
        // becomes 125000.51, which reads "Rupees One Lakh Twenty Five Thousand and Fifty One Paise
        // Only". Amounts beyond the range of long make the cast throw OverflowException.
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var rupees = (long)Math.Floor(amount);
        var paise = (int)((amount - rupees) * 100);

        // Words(0) returns an empty string, hence the explicit "Zero".
        var words = "Rupees " + (rupees == 0 ? "Zero" : Words(rupees));
        if (paise > 0)
        {
            words += " and " + Words(paise) + " Paise";
        }
        return words + " Only";
    }

    private static string Words(long n)
    {
        var parts = new List<string>();
        if (n >= 10000000)
        {
            // Crore recurses, so 150 crore reads "One Hundred Fifty Crore". After each modulo, the
            // lakh and thousand quotients stay below 100, which Below100 can handle.
            parts.Add(Words(n / 10000000) + " Crore");
            n %= 10000000;
        }
        if (n >= 100000)
        {
            parts.Add(Below100(n / 100000) + " Lakh");
            n %= 100000;
        }
        if (n >= 1000)
        {
            parts.Add(Below100(n / 1000) + " Thousand");
            n %= 1000;
        }
        if (n >= 100)
        {
            parts.Add(Ones[n / 100] + " Hundred");
            n %= 100;
        }
        if (n > 0)
        {
            parts.Add(Below100(n));
        }
        return string.Join(" ", parts);
    }

    private static string Below100(long n) =>
        n < 20 ? Ones[n] : Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
}
