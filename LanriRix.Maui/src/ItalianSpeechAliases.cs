/*
 * Rewrites Italian spoken text so that initialisms, abbreviations and lone consonants are read
 * aloud as Italian words. On first use, Load reads two embedded JSON tables, checks their revision
 * and adds a few built-in entries. It then builds one regex whose named groups decide how Apply
 * treats each match. Apply copies the text between matches into a builder and records a
 * SpeechTextEdit for every replacement, mapping original offsets to output offsets. When nothing
 * is replaced, or the regex times out, the input comes back unchanged.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Espeak.PocketTts;

namespace LanriRix.Maui;

/// Spoken forms for Italian initialisms, abbreviations and single letters.
/// The tables come from embedded JSON resources.
internal static class ItalianSpeechAliases
{
   /// <summary>
   /// Both JSON resources must carry this exact revision, or Load throws.
   /// </summary>
   internal const int Revision = 1;

   /// <summary>
   /// AllCaps entries are replaced only when the matched text has no lowercase letters.
   /// </summary>
   private sealed record Alias(string Text, bool AllCaps);

   private sealed record Tables(
      FrozenDictionary<string, string> Acronyms,
      FrozenDictionary<string, Alias> Known,
      Regex Tokens);

   /// <summary>
   /// The tables and regex are built once, on the first Apply call that passes the language checks;
   /// Lazy caches an exception from Load and rethrows it on each later access.
   /// </summary>
   private static readonly Lazy<Tables> Data = new(Load);

   /// <summary>
   /// Indexed by digit value through c - '0'.
   /// </summary>
   private static readonly string[] Digits =
      ["zero", "uno", "due", "tre", "quattro", "cinque",
       "sei", "sette", "otto", "nove"];

   /// Replaces matched spoken-text ranges with their aliases.  Currency
   /// inside amounts is left alone when requested.
   internal static PreparedSpeechText Apply(
      PreparedSpeechText prepared,
      string language,
      bool preserveCurrency = false)
   {
      if (!SpeechText.ItalianPronunciationEnabled)
         return prepared;
      // Accepts "it", "IT", "it-IT" or "it_CH"; rejects "ita" because the third character must be
      // a separator.
      if (string.IsNullOrEmpty(language)
         || language.Length < 2
         || !language.StartsWith("it", StringComparison.OrdinalIgnoreCase)
         || (language.Length > 2
            && language[2] is not ('-' or '_')))
         return prepared;

      string spoken = prepared.Spoken;
      var data = Data.Value;
      StringBuilder builder = null;
      List<SpeechTextEdit> edits = null;
      // End of the span already copied into builder; everything before it is final output.
      int copiedFrom = 0;
      try
      {
         foreach (Match match in data.Tokens.Matches(spoken))
         {
            // Tokens inside a whitespace-delimited word that looks like a URL or email are
            // skipped.
            if (InAddress(spoken, match.Index, match.Index + match.Length))
               continue;
            int after = match.Index + match.Length;
            // A token followed by a dot and a digit, as in "B12.5", is left as part of a number.
            if (after + 1 < spoken.Length
               && spoken[after] == '.' && char.IsAsciiDigit(spoken[after + 1]))
               continue;
            string replacement = null;
            int start = match.Index;
            int length = match.Length;
            if (preserveCurrency
               && SpeechQuantity.IsCurrencyInAmount(spoken, match.Index, match.Length))
               continue;
            if (match.Groups["letter"].Success)
            {
               // Lone consonants next to symbols are kept, so the elided article in "l'acqua" or a
               // unit such as "m²" is not spelled out.
               if (after < spoken.Length
                  && spoken[after] is '&' or '\'' or '/' or '<' or '>'
                  or '=' or '^' or '’' or '²' or '³')
                  continue;
               if (start > 0 && spoken[start - 1] is '&' or '/' or '<'
                  or '>' or '=' or '^')
                  continue;
               // The letter group never matches vowels, so Italian words such as "e" or "a" are
               // never spelled; "b" maps to index 1.
               replacement = AcronymProfiles.ItalianLetterNames[
                  char.ToUpperInvariant(match.Value[0]) - 'A'];
               // The builder is only allocated once a replacement happens. The edit's output
               // offset is builder.Length after the gap text has been appended.
               builder ??= new StringBuilder(spoken.Length + 32);
               builder.Append(spoken, copiedFrom, match.Index - copiedFrom);
               (edits ??= []).Add(new SpeechTextEdit(
                  match.Index, match.Length,
                  builder.Length, replacement.Length));
               builder.Append(replacement);
               copiedFrom = match.Index + match.Length;
               continue;
            }
            bool knownSpaced = match.Groups["knownSpaced"].Success;
            // A spaced match counts as dotted, so spaces and dots are stripped before lookup: "T.
            // V." becomes "TV".
            bool dotted = match.Groups["dotted"].Success || knownSpaced;
            string text = dotted
               ? new string(match.Value.Where(char.IsLetterOrDigit).ToArray())
               : match.Value;
            if (!dotted && (text == "MR" || text == "MRS" || text == "MS" || text == "DR"))
               continue;
            // A glued code such as "ISBN978" is not spelled out, while a bare "ISBN" still can be.
            if (!dotted && text.StartsWith("ISBN", StringComparison.Ordinal)
               && text != "ISBN")
               continue;
            if (data.Known.TryGetValue(text, out var known))
            {
               // An AllCaps entry written as "Tv" is skipped.
               if (known.AllCaps && text.Any(char.IsLower))
                  continue;
               replacement = known.Text;
            }
            else if (!data.Acronyms.TryGetValue(text, out replacement))
            {
               // The fallback spells tokens letter by letter. "MP3" qualifies (two letters plus a
               // digit), as does "BMW" (capitals only, no vowels). "NATO" has vowels and "F1" has
               // one letter, so both are left.
               int letters = text.Count(c => c is >= 'A' and <= 'Z');
               // Roman numerals such as "XIV" are left unchanged.
               bool roman = text.All(c => "IVXLCDM".Contains(c));
               bool spellable = dotted
                  || ((letters >= 2 && text.Any(char.IsDigit))
                     || (letters >= 2 && text.All(c => c is >= 'A' and <= 'Z')
                        && !text.Any(c => "AEIOU".Contains(c))));
               if (roman || !spellable)
                  continue;
               replacement = string.Join(' ', text.Select(c =>
                  c is >= 'A' and <= 'Z'
                     ? AcronymProfiles.ItalianLetterNames[c - 'A']
                     : Digits[c - '0']));
            }
            // The dotted pattern consumed the final dot, so it is restored when the text ends or
            // the next word is capitalised: "U.S.A. Poi" keeps its full stop, "U.S.A. e" drops it.
            if (dotted && match.Value.EndsWith('.'))
            {
               int next = match.Index + match.Length;
               while (next < spoken.Length && char.IsWhiteSpace(spoken[next]))
                  next++;
               if (next == spoken.Length || char.IsUpper(spoken[next]))
                  replacement += ".";
            }
            builder ??= new StringBuilder(spoken.Length + 32);
            builder.Append(spoken, copiedFrom, match.Index - copiedFrom);
            (edits ??= []).Add(new SpeechTextEdit(
               start, length, builder.Length, replacement.Length));
            builder.Append(replacement);
            copiedFrom = match.Index + match.Length;
         }
      }
      catch (RegexMatchTimeoutException ex)
      {
         PlaybackLog.WriteException(
            "ItalianSpeechAliases.fallback",
            ex, 0, -1, null, nameof(Apply));
         return prepared;
      }
      if (builder is null)
         return prepared;
      // Copies the tail after the last replacement.
      builder.Append(spoken, copiedFrom, spoken.Length - copiedFrom);
      return prepared.Then(new PreparedSpeechText(
         spoken, builder.ToString(), [.. edits]));
   }

   private static bool InAddress(string text, int start, int end)
   {
      // Widens the range to the whole whitespace-delimited word around the match.
      while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
         start--;
      while (end < text.Length && !char.IsWhiteSpace(text[end]))
         end++;
      var candidate = text.AsSpan(start, end - start);
      return candidate.Contains("://".AsSpan(), StringComparison.Ordinal)
         || candidate.Contains('@')
         || candidate.Contains("www.".AsSpan(), StringComparison.OrdinalIgnoreCase);
   }

   private static Tables Load()
   {
      using var stream = typeof(ItalianSpeechAliases).Assembly
            .GetManifestResourceStream("Leggio.ItalianSpeechAliases.json")
         ?? throw new InvalidDataException(
            "Tabella delle sostituzioni italiane assente.");
      using var document = JsonDocument.Parse(stream);
      if (document.RootElement.GetProperty("revision").GetInt32() != Revision)
         throw new InvalidDataException(
            "Revisione delle sostituzioni italiane non valida.");
      var acronyms = document.RootElement.GetProperty("acronyms")
         .EnumerateObject()
         .ToFrozenDictionary(p => p.Name, p => p.Value.GetString(),
            StringComparer.Ordinal);
      using var espeakStream = typeof(ItalianSpeechAliases).Assembly
            .GetManifestResourceStream("Leggio.ItalianEspeakAliases.json")
         ?? throw new InvalidDataException(
            "Tabella delle sigle eSpeak assente.");
      using var espeakDocument = JsonDocument.Parse(espeakStream);
      if (espeakDocument.RootElement.GetProperty("revision").GetInt32() != Revision)
         throw new InvalidDataException(
            "Revisione delle sigle eSpeak non valida.");
      var known = espeakDocument.RootElement.GetProperty("entries")
         .EnumerateObject()
         .ToDictionary(p => p.Name, p => new Alias(
            p.Value.GetProperty("text").GetString(),
            p.Value.GetProperty("allCaps").GetBoolean()),
            StringComparer.OrdinalIgnoreCase);
      // These entries are added after the JSON entries. Add throws on a duplicate under the
      // case-insensitive comparer, so the JSON must not contain these keys in any casing.
      foreach (var (key, text) in new Dictionary<string, string>
      {
         ["tv"] = "tivù", ["pc"] = "pi ci", ["cd"] = "ci di",
         ["dvd"] = "di vu di", ["sms"] = "esse emme esse",
         ["gps"] = "gi pi esse", ["pdf"] = "pi di effe"
      })
         known.Add(key, new Alias(text, false));
      // Longer keys come first so the alternation prefers the longest match.
      var alternation = string.Join('|',
         known.Keys.OrderByDescending(k => k.Length)
            .Select(Regex.Escape));
      // Letters of each key may be separated by a dot with optional spaces or tabs, or by spaces
      // or tabs alone, with an optional final dot: "tv" also matches "T.V." and "t v".
      var spaced = string.Join('|',
         known.Keys.OrderByDescending(k => k.Length)
            .Select(key => string.Join(@"(?:\.[ \t]*|[ \t]+)",
               key.Select(c => Regex.Escape(c.ToString()))) + @"\.?"));
      // The first alternative that matches at a position wins, so spaced and known entries take
      // precedence over generic patterns. The lookarounds forbid adjacent letters, marks, digits,
      // underscores or @. The 100 ms timeout raises the exception that Apply catches.
      var tokens = new Regex(
         @"(?<![\p{L}\p{M}\p{N}_@])(?:"
            + @"(?<knownSpaced>(?i:" + spaced + @"))|"
            + @"(?<known>(?i:" + alternation + @"))|"
            // Dotted tokens need at least two capital letters.
            + @"(?<dotted>(?:[A-Z]\.){1,7}[A-Z]\.?)|(?<solid>[A-Z][A-Z0-9]{1,9})|"
            + @"(?<letter>[B-Db-dF-Hf-hJ-Nj-nP-Tp-tV-Zv-z]))"
            + @"(?![\p{L}\p{M}\p{N}_@])",
         RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
      return new Tables(acronyms,
         known.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase), tokens);
   }
}
