/*
 * Parses a number written with dot, comma or space grouping and at most one decimal mark into its
 * integer part, decimal position, fraction digit count and an all-zero-fraction flag. It also
 * decides whether a currency code belongs to a spoken amount. TryParse first picks which mark, if
 * any, is the decimal one. It then hands the whole part to GroupedInteger, which checks the
 * three-digit groups and builds the value with an overflow check.
 */
using System;
using System.Globalization;

namespace Espeak.PocketTts;

internal static class SpeechQuantity
{
    internal readonly record struct Value(long Integer, int DecimalAt, int FractionDigits, bool FractionIsZero)
    {
        /// <summary>
        /// True for 1, 1.0 and 1,00, but not for 1.5.
        /// </summary>
        internal bool IsOne => Integer == 1L && FractionIsZero;
    }

    internal static bool TryParse(ReadOnlySpan<char> candidate, CultureInfo culture, out Value value)
    {
        value = default;
        // Empty input and input over 128 characters are rejected.
        if (candidate.IsEmpty || candidate.Length > 128) return false;
        var dots = 0; var commas = 0; var decimalAt = -1;
        foreach (var c in candidate) { if (c == '.') dots++; else if (c == ',') commas++; }
        if (dots > 0 && commas > 0)
        {
            // When both marks appear, the later one is the decimal mark and may occur only once,
            // so "1,234.5" splits at the dot while "1,2.3.4" fails.
            decimalAt = Math.Max(candidate.LastIndexOf('.'), candidate.LastIndexOf(','));
            if (candidate[decimalAt] == '.' ? dots > 1 : commas > 1) return false;
        }
        else if (dots + commas == 1)
        {
            // A lone mark is read as grouping only when exactly three digits follow and it equals
            // the culture's group separator. Under en-US, "1,234" is 1234, while "1,23" and
            // "1.234" are decimals.
            var point = Math.Max(candidate.IndexOf('.'), candidate.IndexOf(','));
            if (candidate.Length - point - 1 != 3 || !candidate.Slice(point, 1).SequenceEqual(culture.NumberFormat.NumberGroupSeparator))
                decimalAt = point;
        }
        var whole = decimalAt < 0 ? candidate : candidate[..decimalAt];
        // A leading zero is allowed only as a lone "0", so "0.5" passes and "012" fails.
        if (whole.IsEmpty || (whole.Length > 1 && whole[0] == '0') || !GroupedInteger(whole, out var integer)) return false;
        var zero = true; var digits = 0;
        if (decimalAt >= 0)
        {
            foreach (var c in candidate[(decimalAt + 1)..])
            { if (!char.IsAsciiDigit(c)) return false; zero &= c == '0'; digits++; }
            // A decimal mark with no digits after it, such as "12.", is rejected.
            if (digits == 0) return false;
        }
        value = new(integer, decimalAt, digits, zero);
        return true;
    }

    private static bool GroupedInteger(ReadOnlySpan<char> value, out long number)
    {
        number = 0;
        int length = 0, grouping = 0;
        var separator = '\0';
        foreach (var c in value)
        {
            if (char.IsAsciiDigit(c))
            {
                var digit = c - '0';
                // The check runs before multiplying, so number * 10 + digit never passes
                // long.MaxValue.
                if (number > (long.MaxValue - digit) / 10L) return false;
                number = number * 10L + digit;
                length++;
                continue;
            }
            // Tab, no-break space, narrow no-break space and space all count as one separator.
            var normalizedSeparator = c is '\t' or '\u00A0' or '\u202F' or ' '
                    ? ' '
                    : c;
            // The first group has one to three digits, and each later group has exactly three and
            // uses the first separator. "12 345 678" passes, and "1,23,456" fails at its second
            // group.
            if (normalizedSeparator is not (' ' or '.' or ',') || grouping == 0 && (length < 1 || length > 3) || grouping > 0 && (length != 3 || separator != normalizedSeparator)) return false;
            separator = normalizedSeparator;
            length = 0;
            grouping++;
        }
        // The last group must also have three digits whenever any separator was seen.
        return grouping == 0 || length == 3;
    }

    // ISO 4217 decides only around a spoken amount; a bare three-letter token may be an index or row name.
    internal static bool IsCurrencyInAmount(string text, int start, int length)
    {
        // A code joined to an amount, such as "EUR50", counts only if every character after the
        // code is a digit.
        if (length < 3 || !IsCurrencyCode(text.AsSpan(start, 3))) return false;
        if (length > 3)
        {
            foreach (var c in text.AsSpan(start + 3, length - 3))
                if (!char.IsAsciiDigit(c)) return false;
            return true;
        }
        // A lone code counts when the nearest non-whitespace character on either side is a digit,
        // as in "20 EUR" or "USD 5".
        int before = start - 1, after = start + length;
        while (before >= 0 && char.IsWhiteSpace(text[before])) before--;
        while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
        return before >= 0 && char.IsAsciiDigit(text[before]) || after < text.Length && char.IsAsciiDigit(text[after]);
    }

    // The ISO 4217 subset affected by amount context.
    internal static bool IsCurrencyCode(ReadOnlySpan<char> code) => code.Length is 3 && code[0] switch
    {
        'E' => code.SequenceEqual("EUR"),
        'U' => code.SequenceEqual("USD"),
        'G' => code.SequenceEqual("GBP"),
        'C' => code.SequenceEqual("CHF") || code.SequenceEqual("CAD"),
        'A' => code.SequenceEqual("AUD"),
        'J' => code.SequenceEqual("JPY"),
        _ => false
    };
}
