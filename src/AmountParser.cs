/*
 * Pulls one currency amount out of alert text and normalizes it to an uppercase code plus two
 * decimals, or yields null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WhishSync;

public static class AmountParser
{
    /// <summary>
    /// The lookarounds reject numbers touching letters, digits, dots or commas, so "1,200 USD"
    /// yields no match.
    /// </summary>
    private static readonly Regex Pattern = new(@"(?i)(?<![\w.,])(?:(USD|LBP|EUR)\s*([0-9]+(?:\.[0-9]{1,2})?)|([0-9]+(?:\.[0-9]{1,2})?)\s*(USD|LBP|EUR))(?![\w.,])", RegexOptions.Compiled);

    public static string? Extract(string text)
    {
        var matches = Pattern.Matches(text);
        // Zero or several matches give null, so "USD 5 and USD 9" shows no amount; "usd 5" alone
        // becomes "USD 5.00".
        if (matches.Count != 1) return null;
        var m = matches[0];
        var currency = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[4].Value).ToUpperInvariant();
        return decimal.TryParse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value,
            NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            ? $"{currency} {amount.ToString("0.00", CultureInfo.InvariantCulture)}" : null;
    }
}
