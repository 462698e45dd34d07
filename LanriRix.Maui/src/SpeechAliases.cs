/*
 * Rewrites short uppercase tokens in prepared speech text as spoken letter and digit names for
 * English, French, German, Spanish, Portuguese and Dutch, and passes Italian to its own alias
 * class. Apply scans the spoken text with the Tokens regex and skips tokens in addresses, version
 * numbers, currency amounts and unit measurements, as well as ordinary words and titles. Other
 * tokens get a whole-token replacement or are spelled one character at a time from the language's
 * acronym profile. Output is built only once a replacement occurs, and each edit records where its
 * span lands in the new text.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Espeak.PocketTts;
using Humanizer;

namespace LanriRix.Maui;

/// <summary>Spells short uppercase tokens as letters in the requested language.</summary>
static class SpeechAliases
{
    /// <summary>Leaves monetary amounts to eSpeak&apos;s separate currency speaker and modifies only complete short tokens.</summary>
    internal static PreparedSpeechText Apply(PreparedSpeechText prepared, string language, bool preserveCurrency = false)
    {
        // A null language becomes empty, matches no supported prefix and returns the input
        // unchanged.
        string requested = language ?? "";
        int separator = requested.IndexOfAny(['-', '_']);
        // The primary subtag is the text before the first hyphen or underscore, so "pt_BR" gives
        // "pt".
        var primary = separator < 0 ? requested.AsSpan() : requested.AsSpan(0, separator);
        if (primary.Equals("it", StringComparison.OrdinalIgnoreCase)) return ItalianSpeechAliases.Apply(prepared, requested, preserveCurrency);
        if (!primary.Equals("en", StringComparison.OrdinalIgnoreCase) && !primary.Equals("fr", StringComparison.OrdinalIgnoreCase) && !primary.Equals("de", StringComparison.OrdinalIgnoreCase) &&
            !primary.Equals("es", StringComparison.OrdinalIgnoreCase) && !primary.Equals("pt", StringComparison.OrdinalIgnoreCase) && !primary.Equals("nl", StringComparison.OrdinalIgnoreCase))
            return prepared;
        string text = prepared.Spoken;
        bool candidate = false;
        // A quick scan for any capital the regex can start with avoids matching and allocation
        // when no token is possible.
        foreach (char value in text)
        {
            if (value is >= 'A' and <= 'Z' or 'Ä' or 'Ç' or 'Ñ' or 'Ö' or 'Ü' or 'ẞ') { candidate = true; break; }
        }
        if (!candidate) return prepared;

        // "pt_BR" becomes "pt-BR" for regional letter lookup and culture lookup.
        string normalized = requested.Replace('_', '-'), baseName = primary.ToString().ToLowerInvariant();
        var profile = AcronymProfiles.Profiles.Value[baseName];
        profile.Variants.TryGetValue(normalized, out var regionalLetters);
        CultureInfo numberCulture;
        // An unknown regional culture falls back to the base language for number words.
        try { numberCulture = CultureInfo.GetCultureInfo(normalized); }
        catch (CultureNotFoundException) { numberCulture = CultureInfo.GetCultureInfo(baseName); }
        StringBuilder? builder = null;
        List<SpeechTextEdit>? edits = null;
        int copied = 0;

        // A token inside a URL, an e-mail address or a web host is not an acronym.
        int tokenStart = -1, tokenEnd = -1;
        bool address = false;
        // Steps back over whitespace and checks for a preceding digit, so "5 KM" counts as a
        // measurement.
        bool NumberBefore(int start)
        {
            while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
            return start > 0 && char.IsAsciiDigit(text[start - 1]);
        }
        bool InAddress(int start, int end)
        {
            // The surrounding whitespace-delimited token is cached and recomputed only when a
            // match falls outside it, so several matches in one token share one check.
            if (start < tokenStart || end > tokenEnd)
            {
                tokenStart = start; tokenEnd = end;
                while (tokenStart > 0 && !char.IsWhiteSpace(text[tokenStart - 1])) tokenStart--;
                while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd])) tokenEnd++;
                var token = text.AsSpan(tokenStart, tokenEnd - tokenStart);
                address = token.Contains("://", StringComparison.Ordinal) || token.Contains('@') || token.Contains("www.", StringComparison.OrdinalIgnoreCase);
            }
            return address;
        }
        try
        {
        foreach (Match match in Tokens.Matches(text))
        {
            if (InAddress(match.Index, match.Index + match.Length)) continue;
            // A token followed by a dot and a digit belongs to a number or a version.
            int after = match.Index + match.Length;
            if (after + 1 < text.Length && text[after] == '.' && char.IsAsciiDigit(text[after + 1])) continue;
            string original = match.Value;
            bool dotted = match.Groups["dotted"].Success;
            // Dotted forms such as "U.S.A." are compared without their dots.
            string normalizedOriginal = dotted ? original.Replace(".", "", StringComparison.Ordinal) : original;
            if (!dotted && profile.OrdinaryWords.Contains(normalizedOriginal)) continue;
            if (!dotted && (normalizedOriginal is "MR" or "MRS" or "MS" or "DR" || normalizedOriginal.StartsWith("ISBN", StringComparison.Ordinal))) continue;
            if (SpeechQuantity.IsCurrencyInAmount(text, match.Index, match.Length)) continue;
            // A unit like "KG" is kept as written only after a number.
            if (!dotted && NumericUnits.Contains(normalizedOriginal) && NumberBefore(match.Index)) continue;
            if (!profile.Words.TryGetValue(normalizedOriginal, out string? replacement))
            {
                bool configuredUnit = profile.Spelled.Contains(normalizedOriginal);
                bool roman = normalizedOriginal.All(c => "IVXLCDM".Contains(c));
                int letters = normalizedOriginal.Count(char.IsLetter);
                // A solid token is spellable with two or more letters and either a digit or no
                // listed vowel: "BBC" and "MP3" are spelled, "NASA" is kept.
                bool spellable = dotted || letters >= 2 && (normalizedOriginal.Any(char.IsAsciiDigit) || !normalizedOriginal.Any(c => "AEIOUÁÀÂÃÄÅÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜ".Contains(c)));
                // Roman numerals and pronounceable words stay as written unless configured to be spelled.
                if (!configuredUnit && (roman || !spellable)) continue;
                var words = new List<string>(normalizedOriginal.Length);
                foreach (char character in normalizedOriginal)
                {
                    // Digits become number words in numberCulture, and regional letter names take
                    // precedence over the base profile.
                    if (char.IsAsciiDigit(character)) words.Add((character - '0').ToWords(numberCulture));
                    else if (regionalLetters != null && regionalLetters.TryGetValue(character, out string? regional)) words.Add(regional);
                    else if (profile.Letters.TryGetValue(character, out string? letter)) words.Add(letter);
                    else { words.Clear(); break; }
                }
                // If any character has no spoken name, the whole token stays unchanged.
                if (words.Count != normalizedOriginal.Length) continue;
                replacement = string.Join(' ', words);
            }
            // A dotted final acronym can itself end a sentence (U.S.); keep its full stop
            // when nothing or a capital letter follows.
            if (dotted && original.EndsWith('.'))
            {
                int end = match.Index + match.Length;
                while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
                if (end == text.Length || char.IsUpper(text[end])) replacement += ".";
            }
            // Untouched text returns the original object because the builder only exists after the
            // first replacement.
            builder ??= new StringBuilder(text.Length + 32);
            // Copying the gap first makes the builder length the replacement's target offset.
            builder.Append(text, copied, match.Index - copied);
            (edits ??= []).Add(new(match.Index, match.Length, builder.Length, replacement.Length));
            builder.Append(replacement);
            copied = match.Index + match.Length;
        }
        }
        catch (RegexMatchTimeoutException exception) { PlaybackLog.WriteException("SpeechAliases.fallback", exception); return prepared; }
        if (builder == null) return prepared;
        // Appends everything after the last replacement.
        builder.Append(text, copied, text.Length - copied);
        return prepared.Then(new PreparedSpeechText(text, builder.ToString(), edits!.ToArray()));
    }

    /// <summary>
    /// Matches 2 to 12 solid capitals and digits starting with a capital, or 2 to 12 dotted
    /// capitals, not touching letters, marks, digits, underscores or @, with a 100 ms timeout.
    /// </summary>
    static readonly Regex Tokens = new("(?<![\\p{L}\\p{M}\\p{N}_@])(?:(?<dotted>(?:[A-ZÑÄÖÜẞÇ]\\.){1,11}[A-ZÑÄÖÜẞÇ]\\.?)|(?<solid>[A-ZÑÄÖÜẞÇ][A-ZÑÄÖÜẞÇ0-9]{1,11}))(?![\\p{L}\\p{M}\\p{N}_@])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Ordinal comparison means only these exact uppercase forms count as units.
    /// </summary>
    static readonly FrozenSet<string> NumericUnits = FrozenSet.ToFrozenSet(["KM", "KG", "MM", "CM", "MG", "ML", "KB", "MB", "GB", "TB", "MHZ", "GHZ", "KW", "KWH", "WH", "MW", "KV"], StringComparer.Ordinal);
}
