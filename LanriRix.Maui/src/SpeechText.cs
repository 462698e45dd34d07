/*
 * Converts display text into text for speech synthesis while recording edits that map each changed
 * span of the original onto the spoken result. PrepareBase runs a common cleanup stage (encoding
 * repair, blanking punctuation-only sentences, dash and ellipsis substitution) and then a language
 * stage driven by one combined regex. The public Prepare overloads pass that result on to
 * SpeechUnits and SpeechAliases, or to PocketTextAdapter when the engine is "pocket". Edits from
 * the common stage come from a character diff, while the language stage records its own edits as
 * it rebuilds the string left to right.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DiffPlex;
using DiffPlex.Chunkers;
using DiffPlex.Model;
using Espeak.PocketTts;
using LanriRix.Maui.PocketTts.Adapter;
using Humanizer;
namespace LanriRix.Maui;

public static class SpeechText
{
    /// <summary>
    /// Read through ItalianPronunciationEnabled; it gates the Italian spelling of ISBN codes in
    /// PrepareLanguage.
    /// </summary>
    internal const bool EnableItalianPronunciation = true;
    public const double ScenePauseSeconds = 1d;
    /// <summary>
    /// ASCII letters plus the Latin-1 letter ranges, which skip U+00D7 and U+00F7.
    /// </summary>
    private const string LatinLetter = "[A-Za-zÀ-ÖØ-öø-ÿ]";
    /// <summary>
    /// Each letter may be followed by combining U+0300 or U+0301, so decomposed accented letters
    /// stay inside one word.
    /// </summary>
    private const string LatinWord = @"(?:" + LatinLetter + @"[\u0300\u0301]*)+";
    /// <summary>
    /// Needs at least one asterisk, with only whitespace besides it, so "* * *" qualifies and an
    /// empty or blank string does not.
    /// </summary>
    public static bool IsSceneSeparator(string text) => text.Contains('*') && text.All(c => c == '*' || char.IsWhiteSpace(c));

    internal static bool ItalianPronunciationEnabled => EnableItalianPronunciation;

    private static readonly Mojibake.FixOptions CleanupOptions = new()
    {
        UnescapeHtml = true,
        NormalizeNfc = true,
        FixLatinLigatures = true
    };

    /// <summary>
    /// PrepareLanguage identifies each match by whichever named group succeeded. The ISBN
    /// alternative needs four or five dash-separated groups ending in a single digit or X. The
    /// title alternative needs a following capitalized word, optionally preceded by up to eight
    /// dotted capital initials. A timeout raises RegexMatchTimeoutException, which PrepareBase
    /// catches.
    /// </summary>
    private static readonly Regex Transformations = new(
        @"(?<![\p{L}\p{N}_])(?<isbnLabel>(?i:ISBN))(?:\s+|\s*:\s*)(?<isbnCode>[0-9]{1,7}(?:[-‐‑‒–][0-9]{1,7}){2,3}[-‐‑‒–][0-9Xx])(?![\p{L}\p{N}_\-‐‑‒–])" +
        @"|(?<![\p{L}\p{N}_])(?<title>Mr|Mrs|Ms|Dr|dr|Dott|dott|Sig|sig|Prof|prof)(?<dot>\.?)(?=\s+(?:[\p{Lu}]\p{M}*\.[ \t]*){0,8}[\p{Lu}][\p{L}\p{M}'’\-]+\b)" +
        @"|(?<![\p{L}\p{M}\p{N}_])(?<damaged>" + LatinWord + @")\u064D+(?![\p{L}\p{M}\p{N}_])" +
        @"|(?<![\p{L}\p{M}\p{N}_])(?<duplicate>" + LatinWord + @"[oòóOÒÓ][òóÒÓ]+)(?![\p{L}\p{M}\p{N}_])" +
        @"|(?<![\p{L}\p{M}\p{N}_'‘’])(?<apostrophe>" + LatinWord + @")[’'](?![\p{L}\p{M}\p{N}_])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches exactly three dots, so a run of four or more is left as is.
    /// </summary>
    private static readonly Regex Ellipsis = new(
        @"(?<!\.)\.{3}(?!\.)",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// A one-for-one character swap, so the string length and all offsets are kept.
    /// </summary>
    internal static string DialoguePunctuation(string text) => text.Replace('«', '—').Replace('»', '—');

    /// <summary>
    /// Passes an empty engine, so no Pocket address protection applies and the Italian ISBN
    /// spelling stays enabled.
    /// </summary>
    public static PreparedSpeechText Prepare(string text, string language) =>
        SpeechAliases.Apply(SpeechUnits.Apply(PrepareBase(text, language), language), language);

    internal static PreparedSpeechText PrepareBase(string text, string language) => PrepareBase(text, language, "");

    /// <summary>
    /// Each stage has its own catch. An ArgumentException in the common stage returns the text
    /// untouched with no edits, and a regex timeout in the language stage keeps the common result
    /// without language rewrites.
    /// </summary>
    internal static PreparedSpeechText PrepareBase(string text, string language, string engine)
    {
        // Outside the try on purpose: ArgumentNullException derives from ArgumentException, so
        // inside it a null would be swallowed by the catch.
        ArgumentNullException.ThrowIfNull(text);
        PreparedSpeechText common;
        try
        {
            common = PrepareCommon(text);
        }
        catch (ArgumentException ex)
        {
            PlaybackLog.WriteException("SpeechText.fallback", ex);
            return new PreparedSpeechText(text, text, []);
        }
        try { return common.Then(PrepareLanguage(common, language, engine)); }
        catch (RegexMatchTimeoutException ex)
        {
            PlaybackLog.WriteException("SpeechText.fallback", ex);
            return common;
        }
    }

    public static PreparedSpeechText Prepare(string text, string language, string engine) =>
        PrepareEngine(PrepareBase(text, language, engine), language, engine);

    /// <summary>
    /// Ordinal, case-sensitive comparison; only exactly "pocket" takes the adapter path.
    /// </summary>
    internal static PreparedSpeechText PrepareEngine(PreparedSpeechText text, string language, string engine) => engine == "pocket"
        ? PocketTextAdapter.Prepare(text, language)
        : SpeechAliases.Apply(SpeechUnits.Apply(text, language), language);

    private static PreparedSpeechText PrepareCommon(string text)
    {
        // Encoding repair runs first so that the punctuation checks and the guillemet swap see the
        // repaired characters.
        string spoken = DialoguePunctuation(SilencePunctuationOnlySentences(
            Mojibake.Text.Fix(text, CleanupOptions)));
        // The Contains check skips the regex when no triple dot is present.
        if (spoken.Contains("...", StringComparison.Ordinal))
            spoken = Ellipsis.Replace(spoken, ";");
        if (spoken == text) return new PreparedSpeechText(text, text, []);

        // Trims the common prefix and suffix so the diff runs only on the changed middle. For
        // "Ciao... a" against "Ciao; a", prefix is 4 and suffix is 2, leaving "..." against ";",
        // which yields the edit (4, 3, 4, 1).
        int prefix = 0;
        while (prefix < text.Length && prefix < spoken.Length && text[prefix] == spoken[prefix]) prefix++;
        int suffix = 0;
        // Each side's suffix is bounded by its length minus the prefix, so the prefix and suffix
        // never overlap.
        while (suffix < text.Length - prefix && suffix < spoken.Length - prefix
               && text[text.Length - 1 - suffix] == spoken[spoken.Length - 1 - suffix]) suffix++;
        // With the whitespace and case flags set to false, DiffPlex counts every character
        // difference. Block offsets are relative to the middle slice, so the prefix is added back.
        var edits = Differ.Instance.CreateDiffs(
                text[prefix..(text.Length - suffix)], spoken[prefix..(spoken.Length - suffix)],
                false, false, CharacterChunker.Instance)
            .DiffBlocks.Select(block => new SpeechTextEdit(
                prefix + block.DeleteStartA, block.DeleteCountA, prefix + block.InsertStartB, block.InsertCountB))
            .ToArray();
        return new PreparedSpeechText(text, spoken, edits);
    }

    /// <summary>
    /// Blanks each sentence that is only punctuation with the same number of spaces, so offsets
    /// stay aligned. A whole-text scene separator is returned untouched.
    /// </summary>
    internal static string SilencePunctuationOnlySentences(string text)
    {
        if (IsSceneSeparator(text)) return text;
        char[]? blanked = null;
        int start = 0;
        foreach (int finish in PiperStartupText.SentenceEnds(text))
        {
            if (IsUnspokenPunctuation(text.AsSpan(start, finish - start)))
            {
                // The copy is made only on the first blanked sentence; if none is blanked, the
                // original instance is returned.
                blanked ??= text.ToCharArray();
                Array.Fill(blanked, ' ', start, finish - start);
            }
            start = finish;
        }
        return blanked is null ? text : new string(blanked);
    }

    /// <summary>
    /// Returns true only when the span holds at least one punctuation or format character and
    /// nothing else except whitespace, so an empty or whitespace-only span yields false.
    /// </summary>
    private static bool IsUnspokenPunctuation(ReadOnlySpan<char> text)
    {
        bool hasPunctuation = false;
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune)) continue;
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format)
            {
                hasPunctuation = true;
                continue;
            }
            int codePoint = rune.Value;
            // Fullwidth forms are shifted down to their ASCII counterparts so the exclusion list
            // also covers them; U+FF03, for example, becomes 0x23.
            int ascii = codePoint is >= 0xFF01 and <= 0xFF5E ? rune.Value - 0xFEE0 : codePoint;
            if (!Rune.IsPunctuation(rune)
                || ascii is
                (0x23 or 0x25 or 0x26 or 0x2F or 0x40 or 0x5C or 0x5F or 0xA7 or 0xB6
                or 0x609 or 0x60A or 0x66A or 0x2020 or 0x2021 or 0x2030 or 0x2031 or 0xFE6A))
                return false;
            hasPunctuation = true;
        }
        return hasPunctuation;
    }

    /// <summary>
    /// Replace copies the untouched text since `at`, appends the replacement and records an edit in
    /// both coordinate systems. This relies on the matches arriving left to right without overlap,
    /// as Regex.Matches provides.
    /// </summary>
    private static PreparedSpeechText PrepareLanguage(PreparedSpeechText common, string language, string engine)
    {
        string text = common.Spoken;
        // Keeps only the primary subtag: "it-IT" becomes "it", and a null language becomes "".
        string lang = (language ?? "").Split('-', '_')[0].ToLowerInvariant();
        var edits = new List<SpeechTextEdit>();
        var output = new StringBuilder();
        var protectedAddresses = engine == "pocket"
            ? PocketTextAdapter.FindAddresses(text, lang)
            : [];
        int protectedIndex = 0;
        // For Italian, an apostrophe ending a word is treated as an accent only before the first
        // opening single quote, because after that point it may be a closing quote.
        int singleApostropheOpen = lang == "it" ? FirstSingleQuotation(text) : -1;
        int at = 0;
        void Replace(int start, int length, string replacement)
        {
            output.Append(text, at, start - at);
            edits.Add(new SpeechTextEdit(start, length, output.Length, replacement.Length));
            output.Append(replacement);
            at = start + length;
        }

        foreach (Match match in Transformations.Matches(text))
        {
            // protectedIndex is passed by ref so that the address scan resumes where it stopped
            // for the previous match.
            if (PocketFrontend.IntersectsAddressRanges(
                    protectedAddresses, match.Index, match.Index + match.Length, ref protectedIndex)) continue;
            Group? isbnLabel = match.Groups["isbnLabel"];
            if (isbnLabel?.Success == true)
            {
                if (engine != "pocket" && lang == "it" && ItalianPronunciationEnabled)
                {
                    Group isbnCode = match.Groups["isbnCode"];
                    MatchCollection digits = Regex.Matches(
                        isbnCode.Value, "[0-9]+|[Xx]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    // For "ISBN 88-04-12345-X" the groups are 88, 04, 12345 and X, giving 2+2+5+1
                    // = 10, so the code is spelled out.
                    int digitLength = digits.Sum(match => match.Length);
                    if (digitLength is 10 or 13)
                    {
                        Replace(isbnLabel.Index, isbnLabel.Length, "i esse bi enne");
                        foreach (Match digit in digits)
                        {
                            int start = isbnCode.Index + digit.Index;
                            // The first call replaces the space or colon after the label, and
                            // later calls replace each dash, so every group is preceded by ", ".
                            Replace(at, start - at, ", ");
                            Replace(start, digit.Length, ItalianIsbnGroup(digit.Value));
                        }
                    }
                }
                // ISBN matches never fall through to the other branches, even when nothing is
                // rewritten.
                continue;
            }
            string? replacement;
            // For "pero" followed by U+064D, CollapseEnding leaves "pero" unchanged and
            // RestoreEnding turns it into "però".
            if (match.Groups["damaged"].Success)
                replacement = lang == "it" ? RestoreEnding(CollapseEnding(match.Groups["damaged"].Value)) : null;
            else if (match.Groups["duplicate"].Success)
                replacement = lang == "it" && (HasRepeatedAccent(match.Value) || common.Edits.Any(edit =>
                        edit.SpokenStart < match.Index + match.Length && edit.SpokenStart + edit.SpokenLength > match.Index + match.Length - 1))
                    ? CollapseEnding(match.Value)
                    : null;
            else if (match.Groups["apostrophe"].Success)
                replacement = lang == "it" && (singleApostropheOpen < 0 || match.Index < singleApostropheOpen)
                    ? ItalianAlias(match.Groups["apostrophe"].Value)
                    : null;
            else
                replacement = ExpandTitle(match, lang);
            // An identical replacement, such as "Ms" in English, records no edit.
            if (replacement is null || replacement == match.Value) continue;
            Replace(match.Index, match.Length, replacement);
        }
        // When nothing was rewritten, the result reuses the spoken text instead of copying the
        // builder.
        if (edits.Count == 0) return new PreparedSpeechText(text, text, []);
        output.Append(text, at, text.Length - at);
        return new PreparedSpeechText(text, output.ToString(), [.. edits]);
    }

    /// <summary>
    /// Leading zeros are spoken one by one because int.Parse drops them: "04" becomes "zero" plus
    /// the words for 4, and "000" becomes three zeros. Groups are at most seven digits, so they fit
    /// in an int.
    /// </summary>
    private static string ItalianIsbnGroup(string group)
    {
        if (group is "X" or "x") return "ics";
        int zeros = 0;
        while (zeros < group.Length && group[zeros] == '0') zeros++;
        string zeroWords = string.Join(" ", Enumerable.Repeat("zero", zeros));
        if (zeros == group.Length) return zeroWords;
        string number = int.Parse(group.AsSpan(zeros), CultureInfo.InvariantCulture)
            .ToWords(CultureInfo.GetCultureInfo("it"));
        return zeroWords.Length == 0 ? number : zeroWords + " " + number;
    }

    private static string RestoreEnding(string source)
    {
        // NFC folds combining accents into precomposed letters before the last character is
        // tested.
        string text = source.Normalize(NormalizationForm.FormC);
        char last = text[^1];
        return last switch
        {
            'o' => text[..^1] + "ò",
            'O' => text[..^1] + "Ò",
            'Ò' => text,
            'Ó' => text,
            'ò' => text,
            'ó' => text,
            _ => text + (char.IsUpper(last) ? "Ò" : "ò")
        };
    }

    /// <summary>
    /// Keeps the final accented o and removes any accented o run and one plain o before it: "peroò"
    /// becomes "però". A word whose last letter is not an accented o is returned unchanged.
    /// </summary>
    private static string CollapseEnding(string word)
    {
        if (!"òóÒÓ".Contains(word[^1])) return word;
        int stem = word.Length - 1;
        while (stem > 0 && "òóÒÓ".Contains(word[stem - 1])) stem--;
        if (stem > 0 && word[stem - 1] is 'O' or 'o') stem--;
        return string.Concat(word.AsSpan(0, stem), word.AsSpan(word.Length - 1));
    }

    private static bool HasRepeatedAccent(string word)
        => word.Length > 1 && "òóÒÓ".Contains(word[^2]);

    private static int FirstSingleQuotation(string text)
    {
        for (int i = 0; i < text.Length; i++)
            if (text[i] is '\'' or '‘')
            {
                bool opensWord = i + 1 < text.Length && char.IsLetter(text[i + 1]);
                // A quote preceded by a letter, digit or nonspacing mark is an elision such as
                // "l'amico", not an opening quote.
                bool closesWord = i > 0 && (char.IsLetterOrDigit(text[i - 1])
                    || char.GetUnicodeCategory(text[i - 1]) == UnicodeCategory.NonSpacingMark);
                if (opensWord && !closesWord) return i;
            }
        return -1;
    }

    /// <summary>
    /// Case is kept for all-upper, capitalized and all-lower words. Mixed case returns null, so
    /// such words are not rewritten.
    /// </summary>
    private static string? ItalianAlias(string word)
    {
        string? replacement = word.ToLowerInvariant() switch
        {
            "cio" => "ciò",
            "puo" => "può",
            "piu" => "più",
            "gia" => "già",
            "giu" => "giù",
            "citta" => "città",
            "cosi" => "così",
            "pero" => "però",
            "caffe" => "caffè",
            "perche" => "perché",
            "po" => "pò",
            _ => null
        };
        if (replacement is null) return null;
        if (word.All(char.IsUpper)) return replacement.ToUpperInvariant();
        if (char.IsUpper(word[0]) && word[1..].All(char.IsLower))
            return char.ToUpperInvariant(replacement[0]) + replacement[1..];
        return word.All(char.IsLower) ? replacement : null;
    }

    private static string? ExpandTitle(Match match, string lang)
    {
        if (lang is not ("it" or "en")) return null;
        string title = match.Groups["title"].Value;
        bool hasDot = match.Groups["dot"].Length != 0;
        // "Dr" expands with or without a dot, while lowercase "dr" and the forms Dott, Sig and
        // Prof need the dot. Dott and Sig apply only to Italian.
        return title switch
        {
            "Mr" => "Mister",
            "Mrs" when lang == "it" => "Missis",
            "Mrs" when lang == "en" => "Missus",
            "Ms" when lang == "en" => "Ms",
            "Dr" or "dr" when hasDot || title == "Dr" => lang == "it" ? "dottor" : "Doctor",
            "Dott" or "dott" when lang == "it" && hasDot => "dottor",
            "Sig" or "sig" when lang == "it" && hasDot => "signor",
            "Prof" or "prof" when hasDot => lang == "it" ? "professor" : "Professor",
            _ => null
        };
    }
}
