using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Humanizer;

namespace Espeak.PocketTts;

/// <summary>
/// The managed numeric pass for Pocket: plain integers and decimals become words of the
/// paragraph's language, and a number joined to other syntax is left as written for eSpeak.
/// </summary>
internal static class PocketNumericText
{
    /// <summary>
    /// A run of ASCII digits with decimal marks or grouping. Only the typographic no-break spaces
    /// group thousands, as in "12 345"; a plain space always separates two numbers.
    /// </summary>
    static readonly Regex Candidates = new(
        @"[0-9]+(?:[.,][0-9]+|[\u00A0\u202F][0-9]{3}(?![0-9]))*",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Rewrites every non-ASCII decimal digit (Arabic-Indic, Devanagari, fullwidth, mathematical,
    /// ...) as its ASCII digit, one edit per digit, so the numeric pass sees ASCII numbers and
    /// each digit still maps back to its own source character.
    /// </summary>
    internal static PreparedSpeechText NormalizeDigits(PreparedSpeechText source)
    {
        var text = source.Spoken;
        StringBuilder? output = null;
        List<SpeechTextEdit>? edits = null;
        var copied = 0;
        for (var index = 0; index < text.Length;)
        {
            // A lone surrogate is not a digit; it is stepped over as one character.
            if (!Rune.TryGetRuneAt(text, index, out var rune))
            {
                index++;
                continue;
            }
            var width = rune.Utf16SequenceLength;
            // Digits outside the BMP take two UTF-16 characters and become one, so the edit
            // records both lengths.
            if (!rune.IsAscii && Rune.GetUnicodeCategory(rune) == UnicodeCategory.DecimalDigitNumber
                && Rune.GetNumericValue(rune) is >= 0 and <= 9 and var value)
            {
                output ??= new StringBuilder(text.Length);
                output.Append(text, copied, index - copied);
                (edits ??= []).Add(new SpeechTextEdit(index, width, output.Length, 1));
                output.Append((char)('0' + (int)value));
                copied = index + width;
            }
            index += width;
        }
        if (output is null) return source;
        output.Append(text, copied, text.Length - copied);
        return source.Then(new PreparedSpeechText(text, output.ToString(), edits!.ToArray()));
    }

    /// <summary>
    /// Speaks each standalone integer or decimal of <paramref name="normalized"/> in the words of
    /// <paramref name="language"/>. An offset in <paramref name="numberBoundaries"/> ends a number
    /// even where a letter or symbol follows, because the approved rewrite puts a space there.
    /// Returns the same instance when nothing changes.
    /// </summary>
    internal static PreparedSpeechText Apply(PreparedSpeechText normalized, string language, string engine, HashSet<int> numberBoundaries)
    {
        if (!EspeakPocketCodes.Handles(language, engine)) return normalized;
        var text = normalized.Spoken;
        if (text.AsSpan().IndexOfAnyInRange('0', '9') < 0) return normalized;
        var lang = language.Split('-', '_')[0].ToLowerInvariant();
        CultureInfo culture;
        // An unknown regional tag falls back to the bare language, as for the units.
        try { culture = CultureInfo.GetCultureInfo(language.Replace('_', '-')); }
        catch (CultureNotFoundException) { culture = CultureInfo.GetCultureInfo(lang); }
        var addresses = PocketWebAddresses.Ranges(text);
        var addressCursor = 0;
        StringBuilder? output = null;
        List<SpeechTextEdit>? edits = null;
        var copied = 0;
        try
        {
            foreach (Match match in Candidates.Matches(text))
            {
                var start = match.Index;
                var end = match.Index + match.Length;
                // A boundary inside the run cuts the number there; the rest of the run is not
                // read.
                for (var boundary = start + 1; boundary < end; boundary++)
                    if (numberBoundaries.Contains(boundary)) { end = boundary; break; }
                if (PocketWebAddresses.Intersects(addresses, start, end, ref addressCursor)) continue;
                if (!Standalone(text, start, end, numberBoundaries.Contains(end))) continue;
                if (NextToCurrency(text, start, end)) continue;
                if (!SpeechQuantity.TryParse(text.AsSpan(start, end - start), culture, out var quantity)) continue;
                var spoken = Words(text.AsSpan(start, end - start), quantity, lang, culture);
                if (spoken is null) continue;
                output ??= new StringBuilder(text.Length + 64);
                output.Append(text, copied, start - copied);
                (edits ??= []).Add(new SpeechTextEdit(start, end - start, output.Length, spoken.Length));
                output.Append(spoken);
                copied = end;
            }
        }
        catch (RegexMatchTimeoutException exception)
        {
            // On a timeout no partial edits are kept, and eSpeak reads the numbers itself.
            PocketFrontend.Report("PocketNumericText.fallback", exception);
            return normalized;
        }
        if (output is null) return normalized;
        output.Append(text, copied, text.Length - copied);
        return normalized.Then(new PreparedSpeechText(text, output.ToString(), edits!.ToArray()));
    }

    /// <summary>
    /// A number stands alone when nothing that makes it part of a word, code, sign, range, time,
    /// date, path, percentage, degree or exponent touches it. For example "pagina 12." and
    /// "l'8 marzo" are read, while "MP3", "-5", "10:30", "1990-2000", "50%" and "20°" are not.
    /// </summary>
    static bool Standalone(string text, int start, int end, bool boundaryAfter)
    {
        if (start > 0)
        {
            var before = text[start - 1];
            // An elided article, as in "l'8" or "dell'11", is the only apostrophe read; "'90"
            // stays as written.
            if (before is '\'' or '’')
            {
                if (start < 2 || !char.IsLetter(text[start - 2])) return false;
            }
            else if (Attached(before) || before is '.' or ',' or '-' or '+' or '−' or '‘') return false;
            else if (Joiner(before) && start > 1 && char.IsDigit(text[start - 2])) return false;
        }
        if (end < text.Length)
        {
            var after = text[end];
            // At a boundary the approved rewrite replaces what follows with text starting with
            // whitespace, so a glued unit or symbol no longer joins the number.
            if (boundaryAfter) return true;
            if (Attached(after) || after is '-' or '+' or '−' or '\'' or '’') return false;
            // A full stop or comma ends a sentence or a clause, unless a word or number continues
            // right after it, as in "5.a" or "2,x".
            if (after is '.' or ',' && end + 1 < text.Length && char.IsLetterOrDigit(text[end + 1])) return false;
            if (Joiner(after) && end + 1 < text.Length && char.IsDigit(text[end + 1])) return false;
        }
        return true;
    }

    /// <summary>Characters that join a number to what is next to them, whatever follows.</summary>
    static bool Attached(char character) =>
        char.IsLetterOrDigit(character) || character == '_' ||
        char.GetUnicodeCategory(character) is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.CurrencySymbol or UnicodeCategory.OtherNumber ||
        character is '/' or '\\' or '#' or '@' or '&' or '%' or '‰' or '‱' or '^' or '*' or '=' or '<' or '>' or '~'
            or '°' or '§' or '\uFE0E' or '\uFE0F';

    /// <summary>Characters that join a number only when a digit is on their other side, as in "10:30" or "1990–2000".</summary>
    static bool Joiner(char character) =>
        character is ':' or '‐' or '‑' or '‒' or '–' or '—' or '×' or '\u00A0' or '\u202F';

    /// <summary>
    /// An amount is left for eSpeak's currency speaker when a currency symbol or an ISO 4217 code
    /// stands next to the number, across spaces, as in "€ 5" or "100 EUR".
    /// </summary>
    static bool NextToCurrency(string text, int start, int end)
    {
        var before = start;
        while (before > 0 && char.IsWhiteSpace(text[before - 1])) before--;
        if (before > 0 && char.GetUnicodeCategory(text[before - 1]) == UnicodeCategory.CurrencySymbol) return true;
        if (before >= 3 && (before == 3 || !char.IsLetterOrDigit(text[before - 4])) &&
            SpeechQuantity.IsCurrencyInAmount(text, before - 3, 3)) return true;
        var after = end;
        while (after < text.Length && char.IsWhiteSpace(text[after])) after++;
        if (after < text.Length && char.GetUnicodeCategory(text[after]) == UnicodeCategory.CurrencySymbol) return true;
        return after + 3 <= text.Length && (after + 3 == text.Length || !char.IsLetterOrDigit(text[after + 3])) &&
            SpeechQuantity.IsCurrencyInAmount(text, after, 3);
    }

    /// <summary>
    /// The integer part in words, then the decimal mark's word and the fraction. A short fraction
    /// is read as a number after its leading zeros, as in "tre virgola zero cinque"; English and
    /// fractions longer than three digits are read digit by digit.
    /// </summary>
    static string? Words(ReadOnlySpan<char> candidate, SpeechQuantity.Value quantity, string lang, CultureInfo culture)
    {
        try
        {
            var integer = quantity.Integer.ToWords(culture);
            if (quantity.DecimalAt < 0) return integer;
            var fraction = candidate[(quantity.DecimalAt + 1)..];
            var words = new List<string> { integer, DecimalWord(lang) };
            var zeros = 0;
            if (lang != "en" && fraction.Length <= 3)
            {
                while (zeros < fraction.Length - 1 && fraction[zeros] == '0') zeros++;
                for (var index = 0; index < zeros; index++) words.Add(0L.ToWords(culture));
                words.Add(long.Parse(fraction[zeros..], NumberStyles.None, CultureInfo.InvariantCulture).ToWords(culture));
            }
            else
            {
                foreach (var digit in fraction) words.Add(((long)(digit - '0')).ToWords(culture));
            }
            return string.Join(' ', words);
        }
        catch (Exception exception) when (exception is NotImplementedException or NotSupportedException or ArgumentOutOfRangeException)
        {
            // A value the language's number words cannot render is left for eSpeak.
            PocketFrontend.Report("PocketNumericText.words", exception);
            return null;
        }
    }

    /// <summary>The spoken decimal mark of each language the Pocket engine handles.</summary>
    static string DecimalWord(string lang) => lang switch
    {
        "en" => "point",
        "es" => "coma",
        "fr" => "virgule",
        "de" => "Komma",
        "pt" => "vírgula",
        "nl" => "komma",
        _ => "virgola"
    };
}
