/*
 * Finds email addresses, explicit http(s) or www links, and bare host names in text, and returns
 * their character ranges so that later sentence splitting can keep them whole. Ranges scans each
 * whitespace-free run with one regex and trims trailing punctuation through EndOfAddress. It then
 * validates each candidate: explicit links through Uri parsing, and emails and hosts through
 * IsDomain, where a bare host must also end in a suffix from an embedded list loaded on first use.
 * The ranges come out ascending and without overlap, which Intersects and ContainsPosition rely on
 * when a caller walks them with a shared cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Espeak.PocketTts;

/// <summary>
/// URL, email, and domain spans preserved across sentence segmentation and rendered with lossless punctuation.
/// </summary>
internal static class PocketWebAddresses
{
    /// <summary>
    /// A DNS label starts with a letter or digit, may hold hyphens and combining marks inside, and
    /// is at most 63 characters long (1 + 61 + 1).
    /// </summary>
    private const string Label = @"[\p{L}\p{N}](?:[\p{L}\p{M}\p{N}-]{0,61}[\p{L}\p{M}\p{N}])?";
    private const string Domain = @"(?:" + Label + @"\.)+" + Label;
    private const string Atom = @"[\p{L}\p{M}\p{N}_%+~-]+(?:['’][\p{L}\p{M}\p{N}_%+~-]+)*";
    private const string AddressTail = @"[^\s<>""“”«»—]";
    /// <summary>
    /// The lookbehinds stop a match from starting inside a word, path or address, or right after a
    /// digit and colon. The final lookahead stops a match that ends mid-word or just before another
    /// dotted label, so only part of a host is never taken.
    /// </summary>
    private static readonly Regex Addresses = new(
        @"(?<![\p{L}\p{M}\p{N}_@./+%~-])(?<![0-9]:)" +
        @"(?:" + Atom + @"(?:\." + Atom + @")*@(?<email>" + Domain + @")" +
        @"|(?<explicit>(?:https?://|www\.)" + AddressTail + "+)" +
        @"|(?<host>" + Domain + @")(?::[0-9]+)?(?:[/?#]" + AddressTail + "*)?" +
        @")(?![\p{L}\p{M}\p{N}_@-]|\.[\p{L}\p{M}\p{N}_@-])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// The suffix set is built only when a bare host first needs checking.
    /// </summary>
    private static readonly Lazy<HashSet<string>> InternetSuffixes = new(LoadInternetSuffixes);
    private static readonly IdnMapping Idn = new();

    internal static string SlashWord(string language) =>
        language switch { "en" => "slash", "fr" => "barre oblique", "de" => "Schrägstrich", "nl" => "schuine streep", _ => "barra" };

    internal static List<(int Begin, int End)> Ranges(string text)
    {
        var result = new List<(int Begin, int End)>();
        // Every alternative needs a dot or "://", so text with neither cannot match and skips the
        // regex entirely.
        if (!text.Contains('.') && !text.Contains("://", StringComparison.Ordinal)) return result;
        try
        {
            // Matching is limited to one whitespace-free run at a time.
            for (var segment = 0; segment < text.Length;)
            {
                while (segment < text.Length && char.IsWhiteSpace(text[segment])) segment++;
                var begin = segment;
                while (segment < text.Length && !char.IsWhiteSpace(text[segment])) segment++;
                // The run can be empty only after trailing whitespace at the end of the text, and
                // there continue ends the loop.
                if (segment == begin) continue;
                for (var match = Addresses.Match(text, begin, segment - begin); match.Success; match = match.NextMatch())
                {
                    var end = EndOfAddress(text, match.Index, match.Index + match.Length);
                    if (match.Groups["explicit"].Success)
                    {
                        var raw = text[match.Index..end];
                        var schemeless = raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
                        if (Uri.TryCreate(schemeless ? "https://" + raw : raw, UriKind.Absolute, out var uri)
                            && !string.IsNullOrEmpty(uri.Host)
                            && (!schemeless || (uri.Host.Length > 4 && uri.Host.AsSpan(4).Contains('.')))) result.Add((match.Index, end));
                    }
                    else if (match.Groups["email"] is { Success: true } email ? IsDomain(email.Value, false) : IsDomain(match.Groups["host"].Value, true))
                    {
                        result.Add((match.Index, end));
                    }
                }
            }
        }
        catch (RegexMatchTimeoutException exception)
        {
            // A timeout discards every range found so far, so the text is treated as having no
            // addresses rather than an incomplete set.
            PocketFrontend.Report("PocketWebAddresses.fallback", exception);
            result.Clear();
        }
        return result;
    }

    private static bool IsDomain(string host, bool requireInternetSuffix)
    {
        // The suffix is the text after the last dot, or the whole host when it has no dot.
        var suffix = host[(host.LastIndexOf('.') + 1)..];
        if (suffix.Length < 2 || !char.IsLetter(suffix[0])) return false;
        if (Uri.CheckHostName(host) != UriHostNameType.Dns) return false;
        if (!requireInternetSuffix) return true;
        // A non-ASCII suffix is converted to its ASCII form before lookup, and one that fails
        // conversion counts as not a domain.
        if (suffix.All(char.IsAscii)) return InternetSuffixes.Value.Contains(suffix);
        try { return InternetSuffixes.Value.Contains(Idn.GetAscii(suffix)); }
        catch (ArgumentException exception) { PocketFrontend.Report("PocketWebAddresses.invalid-idn", exception); return false; }
    }

    private static HashSet<string> LoadInternetSuffixes()
    {
        using var stream = typeof(PocketWebAddresses).Assembly.GetManifestResourceStream("Leggio.InternetSuffixes.txt")
            ?? throw new InvalidDataException("Embedded IANA Internet suffix list missing.");
        using var reader = new StreamReader(stream);
        // Lookups ignore case, and empty lines and lines starting with '#' are skipped.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.ReadLine() is { } line) if (line.Length > 0 && line[0] != '#') result.Add(line);
        return result;
    }

    internal static bool Intersects(List<(int Begin, int End)> ranges, int begin, int end, ref int cursor)
    {
        while (cursor < ranges.Count && begin >= ranges[cursor].End) cursor++;
        // The cursor only moves forward past ranges that end at or before begin, so queries must
        // come with non-decreasing begin. For ranges (5,10) and (20,30), the query (10,12) moves
        // the cursor to 1 and returns false because 12 is not past 20.
        return cursor < ranges.Count && end > ranges[cursor].Begin;
    }

    /// <summary>
    /// A position is tested as the one-character span from index to index + 1.
    /// </summary>
    internal static bool ContainsPosition(List<(int Begin, int End)> ranges, int index, ref int cursor) => Intersects(ranges, index, index + 1, ref cursor);

    private static int EndOfAddress(string source, int start, int end)
    {
        var address = source.AsSpan(start, end - start);
        // A negative count means the match closes more brackets than it opens. That many trailing
        // ')' or ']' belong to the surrounding text and are trimmed, so "(see example.com/a)"
        // loses its ')' while a balanced "wiki/X_(y)" keeps it.
        var parentheses = address.Count('(') - address.Count(')');
        var brackets = address.Count('[') - address.Count(']');
        // Trailing sentence punctuation is trimmed as well, until some other character is reached.
        for (; end > start; end--)
        {
            var character = source[end - 1];
            if (character == ')' && parentheses < 0) parentheses++;
            else if (character == ']' && brackets < 0) brackets++;
            else if (character is not ('!' or '\'' or ',' or '.' or ':' or ';' or '?' or '’' or '…')) break;
        }
        return end;
    }
}
