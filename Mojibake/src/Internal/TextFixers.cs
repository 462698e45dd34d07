using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Mojibake.Internal;

/// <summary>
/// The optional repair passes of <see cref="Text.FixAndExplain"/> besides encoding repair.
/// </summary>
internal static class TextFixers
{
    private static readonly Regex HtmlEntityRe = new(@"&#?[0-9A-Za-z]{1,32};", RegexOptions.Compiled);

    // ANSI escape sequences such as colour codes: ESC [ parameters final-letter.
    private static readonly Regex TerminalEscapeRe = new(@"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

    private static readonly Dictionary<char, string> Ligatures = new()
    {
        ['Ĳ'] = "IJ", ['ĳ'] = "ij", ['ŉ'] = "ʼn",
        ['Ǳ'] = "DZ", ['ǲ'] = "Dz", ['ǳ'] = "dz",
        ['Ǆ'] = "DŽ", ['ǅ'] = "Dž", ['ǆ'] = "dž",
        ['Ǉ'] = "LJ", ['ǈ'] = "Lj", ['ǉ'] = "lj",
        ['Ǌ'] = "NJ", ['ǋ'] = "Nj", ['ǌ'] = "nj",
        ['ﬀ'] = "ff", ['ﬁ'] = "fi", ['ﬂ'] = "fl", ['ﬃ'] = "ffi", ['ﬄ'] = "ffl", ['ﬅ'] = "ſt", ['ﬆ'] = "st",
    };

    /// <summary>Decode HTML entities, named and numeric, such as '&amp;amp;' and '&amp;#25;'.</summary>
    internal static string UnescapeHtml(string text) =>
        text.Contains('&') ? HtmlEntityRe.Replace(text, match => WebUtility.HtmlDecode(match.Value)) : text;

    /// <summary>Replace Latin ligature characters with the letters they join.</summary>
    internal static string FixLatinLigatures(string text)
    {
        StringBuilder? builder = null;
        for (int i = 0; i < text.Length; i++)
        {
            if (Ligatures.TryGetValue(text[i], out string? letters))
            {
                builder ??= new StringBuilder(text, 0, i, text.Length + 8);
                builder.Append(letters);
            }
            else
            {
                builder?.Append(text[i]);
            }
        }

        return builder?.ToString() ?? text;
    }

    /// <summary>Remove ANSI terminal escape sequences.</summary>
    internal static string RemoveTerminalEscapes(string text) => TerminalEscapeRe.Replace(text, "");
}
