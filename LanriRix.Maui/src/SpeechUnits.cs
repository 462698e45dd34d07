/*
 * Rewrites unit symbols after numbers into the spelled-out singular or plural unit names of the
 * text's language, and records each replacement as an edit. Apply gets shared tables from an
 * embedded JSON resource; Load builds symbol maps, per-culture profiles and two regexes through
 * Pattern. Apply scans the spoken text once and skips protected ranges, link-like tokens and
 * code-like sequences. Unchanged spans are copied into a builder only after the first replacement.
 * Italian text uses its own alias table, and some Italian units may be expanded without a number.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Espeak.PocketTts;

namespace LanriRix.Maui;

internal static class SpeechUnits
{
	/// <summary>
	/// One is used when the quantity counts as singular under the profile rule, Other otherwise.
	/// </summary>
	private sealed record Names(string One, string Other);
	/// <summary>
	/// Units maps a unit identifier, the value side of the alias tables, to its names.
	/// </summary>
	private sealed record Profile(string OneRule, FrozenDictionary<string, Names> Units);
	private sealed record Tables(
		FrozenDictionary<string, string> Symbols,
		FrozenDictionary<string, string> ItalianSymbols,
		FrozenSet<string> StandaloneItalian,
		FrozenDictionary<string, Profile> Profiles,
		Regex Tokens,
		Regex ItalianTokens);
	/// <summary>
	/// Built once on first use, then shared by all calls and threads.
	/// </summary>
	private static readonly Lazy<Tables> Data = new(Load);

	internal static PreparedSpeechText Apply(
		PreparedSpeechText prepared,
		string language,
		List<(int Start, int End)>? protectedRanges = null,
		bool preserveCompactCodes = false)
	{
		if (string.IsNullOrEmpty(language))
			return prepared;
		// Only the part before the first '-' or '_' selects the language, so "pt_BR" and "pt-BR"
		// both give root "pt".
		int separator = language.IndexOfAny(new[] { '-', '_' });
		string root = (separator < 0 ? language : language[..separator]).ToLowerInvariant();
		switch (root)
		{
			case "it" or "en" or "es" or "fr" or "de" or "pt" or "nl" or "sv": break;
			default: return prepared;
		}
		if (root == "it" && !SpeechText.ItalianPronunciationEnabled)
			return prepared;
		string text = prepared.Spoken;
		bool italian = root == "it";
		// Without an ASCII digit nothing can match, except Italian text containing "km", which may
		// still hold a unit with no number.
		if (text.AsSpan().IndexOfAnyInRange('0', '9') < 0 &&
			(!italian || !text.Contains("km", StringComparison.OrdinalIgnoreCase)))
			return prepared;
		var data = Data.Value;
		CultureInfo culture;
		try
		{
			// Underscores are converted to hyphens so the culture name parses; an unknown full
			// name falls back to the bare root culture.
			culture = CultureInfo.GetCultureInfo(language.Replace('_', '-'));
		}
		catch (CultureNotFoundException)
		{
			culture = CultureInfo.GetCultureInfo(root);
		}
		// Profile keys compare case-insensitively; a profile for the exact culture wins, otherwise
		// the root language's profile is used.
		if (!data.Profiles.TryGetValue(culture.Name, out var profile))
			profile = data.Profiles[root];
		FrozenDictionary<string, string> symbols = italian ? data.ItalianSymbols : data.Symbols;
		Regex tokens = italian ? data.ItalianTokens : data.Tokens;
		// Both stay null until the first replacement, so text with no replacement returns the same
		// instance.
		StringBuilder? output = null;
		List<SpeechTextEdit>? edits = null;
		// copied is how far the source has been written to output; nextRange is the cursor
		// IntersectsAddressRanges moves through protectedRanges; tokenStart, tokenEnd and
		// technical cache the last token.
		int copied = 0, nextRange = 0, tokenStart = -1, tokenEnd = -1;
		bool technical = false;
		// True when a separator next to edge leads to a run mixing letters and digits that is not
		// a number plus a known symbol. In "X1-5V" the run left of "5" is "X1", which starts with
		// a letter, so the result is true.
		bool HasMixedCodeNeighbor(int edge, int direction)
		{
			int start = edge + direction;
			if ((uint)start >= (uint)text.Length || text[start] is not ('/' or '-' or '+' or '_'))
				return false;
			int original = start + direction;
			bool hasLetter = false, hasDigit = false;
			for (start = original;
				(uint)start < (uint)text.Length && char.IsLetterOrDigit(text[start]);
				start += direction)
			{
				hasLetter |= char.IsLetter(text[start]);
				hasDigit |= char.IsDigit(text[start]);
			}
			if (!hasLetter || !hasDigit)
				return false;
			// Turns the scan end into a half-open range [lo, hi) over the run for either
			// direction.
			int lo = direction < 0 ? start + 1 : original, hi = direction < 0 ? original + 1 : start;
			int digit = lo;
			while (digit < hi && char.IsAsciiDigit(text[digit]))
				digit++;
			// Leading digits are stripped, so a run like "12V" counts as a quantity only if "V" is
			// a symbol key.
			return digit == lo || !symbols.ContainsKey(text[digit..hi]);
		}
		// Matches arrive left to right, so the whitespace-delimited token is found again only when
		// a match reaches past it; the initial -1 bounds force the first pass.
		bool InTechnicalToken(int start, int end)
		{
			if (start < tokenStart || end > tokenEnd)
			{
				tokenStart = start;
				tokenEnd = end;
				while (tokenStart > 0 && !char.IsWhiteSpace(text[tokenStart - 1]))
					tokenStart--;
				while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd]))
					tokenEnd++;
				ReadOnlySpan<char> token = text.AsSpan(tokenStart, tokenEnd - tokenStart);
				technical = token.Contains("://", StringComparison.Ordinal) ||
					token.Contains('@') ||
					token.Contains("www.", StringComparison.OrdinalIgnoreCase) ||
					token.Contains('=');
			}
			return technical;
		}
		try
		{
			foreach (Match match in tokens.Matches(text))
			{
				if (protectedRanges is not null &&
					PocketFrontend.IntersectsAddressRanges(
						protectedRanges, match.Index, match.Index + match.Length, ref nextRange))
					continue;
				if (InTechnicalToken(match.Index, match.Index + match.Length))
					continue;
				Group unit = match.Groups["unit"];
				// Single-letter Italian units are skipped, except V, A and W when
				// preserveCompactCodes is set.
				if (italian && unit.Length == 1 && char.IsAsciiLetter(unit.Value[0]) &&
					(!preserveCompactCodes || unit.Value[0] is not ('V' or 'A' or 'W')))
					continue;
				bool singular = false;
				Group number = match.Groups["number"];
				if (number.Success)
				{
					// A single uppercase unit glued to its number, as in "5V", stays when a
					// separator ties it to a mixed letter-digit code.
					if (preserveCompactCodes && unit.Length == 1 && char.IsAsciiLetterUpper(unit.Value[0]) &&
						number.Index + number.Length == unit.Index &&
						(HasMixedCodeNeighbor(number.Index, -1) || HasMixedCodeNeighbor(unit.Index, 1)))
						continue;
					int before = number.Index;
					// A number after a digit and a separator, like the "5" in "1-5 km", belongs to
					// a range, list, date or time and is skipped.
					if (before > 1 && text[before - 1] is ',' or '-' or '–' or '—' or '.' or '/' or ':' or '\\' &&
						char.IsAsciiDigit(text[before - 2]))
						continue;
					if (!SpeechQuantity.TryParse(number.ValueSpan, culture, out var quantity))
						continue;
					// "value-one" uses IsOne, "zero-or-one" also counts 0 as singular, and any
					// other rule needs integer 1 with no fraction digits.
					singular = profile.OneRule switch
					{
						"value-one" => quantity.IsOne,
						"zero-or-one" => quantity.Integer is 0 or 1,
						_ => quantity.Integer == 1 && quantity.FractionDigits == 0
					};
				}
				else if (!italian || !data.StandaloneItalian.Contains(unit.Value))
					continue;
				string key = unit.Value;
				// The pattern allows whitespace around '/', so it is removed before the alias
				// lookup.
				if (key.AsSpan().IndexOfAny(" \t\u00A0\u202F") >= 0)
					key = string.Concat(key.Where(c => !char.IsWhiteSpace(c)));
				// Standalone units keep singular false and so always take the Other form.
				Names names = profile.Units[symbols[key]];
				string replacement = singular ? names.One : names.Other;
				// A glued unit like "5km" gets a leading space so the number and the name are
				// spoken apart.
				if (number.Success && number.Index + number.Length == unit.Index)
					replacement = " " + replacement;
				if (unit.Value == replacement)
					continue;
				output ??= new StringBuilder(text.Length + 32);
				// Each edit pairs the unit's source index and length with its index and length in
				// output, taken before the replacement is appended.
				output.Append(text, copied, unit.Index - copied);
				(edits ??= new List<SpeechTextEdit>()).Add(
					new(unit.Index, unit.Length, output.Length, replacement.Length));
				output.Append(replacement);
				copied = unit.Index + unit.Length;
			}
		}
		catch (RegexMatchTimeoutException exception)
		{
			// A regex timeout drops all replacements and returns the input unchanged.
			PlaybackLog.WriteException("SpeechUnits.fallback", exception);
			return prepared;
		}
		if (output is null)
			return prepared;
		output.Append(text, copied, text.Length - copied);
		return prepared.Then(new PreparedSpeechText(text, output.ToString(), edits!.ToArray()));
	}

	/// <summary>
	/// Reads the embedded JSON, accepting only revision 1: aliases map symbols to unit identifiers,
	/// italianAliases add or override Italian entries, and each profile gives a singular rule and
	/// [one, other] name pairs.
	/// </summary>
	private static Tables Load()
	{
		using Stream stream = typeof(SpeechUnits).Assembly.GetManifestResourceStream("Leggio.SpeechUnits.json") ??
			throw new InvalidDataException("Speech unit profiles missing.");
		using JsonDocument document = JsonDocument.Parse(stream);
		JsonElement root = document.RootElement;
		if (root.GetProperty("revision").GetInt32() != 1)
			throw new InvalidDataException("Unsupported speech unit revision.");
		var symbolSource = root.GetProperty("aliases").EnumerateObject().ToDictionary(
			property => property.Name, property => property.Value.GetString()!, StringComparer.Ordinal);
		// The Italian table starts as a copy of the general aliases, so italianAliases only needs
		// the differences.
		var italianSource = new Dictionary<string, string>(symbolSource, StringComparer.Ordinal);
		foreach (JsonProperty alias in root.GetProperty("italianAliases").EnumerateObject())
			italianSource[alias.Name] = alias.Value.GetString()!;
		// Never spell or classify units from these Italian words.
		foreach (string ordinary in new[] { "mi", "in", "ha" })
			italianSource.Remove(ordinary);
		var standalone = root.GetProperty("standaloneItalian")
			.EnumerateArray().Select(property => property.GetString()!).ToFrozenSet(StringComparer.Ordinal);
		var profiles = root.GetProperty("profiles").EnumerateObject().ToFrozenDictionary(
			property => property.Name,
			property => new Profile(
				property.Value.GetProperty("one").GetString()!,
				property.Value.GetProperty("units").EnumerateObject().ToFrozenDictionary(
					unit => unit.Name,
					unit => new Names(unit.Value[0].GetString()!, unit.Value[1].GetString()!),
					StringComparer.Ordinal)),
			StringComparer.OrdinalIgnoreCase);
		return new Tables(
			symbolSource.ToFrozenDictionary(StringComparer.Ordinal),
			italianSource.ToFrozenDictionary(StringComparer.Ordinal),
			standalone,
			profiles,
			Pattern(symbolSource.Keys, Array.Empty<string>()),
			Pattern(italianSource.Keys, standalone));
	}

	/// <summary>
	/// Matches a number followed by optional spaces and a symbol, or a bare standalone symbol;
	/// numbers may use '.' or ',' groups or space-separated three-digit groups, as in "1 234,5".
	/// </summary>
	private static Regex Pattern(IEnumerable<string> symbols, IEnumerable<string> standalone)
	{
		// Longer symbols come first so the alternation prefers a symbol over its own prefix;
		// ordinal ties keep the order stable.
		string Alternatives(IEnumerable<string> values) => string.Join('|',
			values.OrderByDescending(s => s.Length).ThenBy(s => s, StringComparer.Ordinal)
				.Select(s => Regex.Escape(s).Replace(
					"/", "[ \\t\\u00a0\\u202f]*/[ \\t\\u00a0\\u202f]*", StringComparison.Ordinal)));
		string prefixedAlternative =
			"(?<number>[0-9]+(?:[.,][0-9]+|[ \\t\\u00a0\\u202f][0-9]{3})*)" +
			"[ \\t\\u00a0\\u202f]*(?<unit>" + Alternatives(symbols) + ")";
		string standaloneAlternative = Alternatives(standalone);
		// The lookbehind rejects a preceding letter, digit, underscore or '@'. The lookahead
		// rejects a following word character, '²', '³' or '^', or a '.' that starts another word.
		// The 100 ms timeout leads to Apply's fallback.
		string group = "(?:" + prefixedAlternative +
			(standaloneAlternative.Length == 0 ? "" : "|(?<unit>" + standaloneAlternative + ")") +
			")";
		// Reject divided or multiplied denominators in one scan.
		return new Regex(
			@"(?<![\p{L}\p{M}\p{N}_@])" + group +
			@"(?![\p{L}\p{M}\p{N}_/²³^·*]|\.[\p{L}\p{N}]|[ \t\u00A0\u202F]*[/·*])",
			RegexOptions.CultureInvariant,
			TimeSpan.FromMilliseconds(100));
	}
}
