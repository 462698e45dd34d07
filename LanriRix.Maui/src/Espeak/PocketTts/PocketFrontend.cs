using System.Text;

namespace Espeak.PocketTts;

/// <summary>
/// Application-wide Pocket text preprocessing, configured once at startup by the
/// host application, which also owns the diagnostics.
/// </summary>
public static class PocketFrontend {
	const string Engine = "pocket";

	internal static bool ItalianPronunciationEnabled { get; private set; } = true;

	/// <summary>
	/// Until Configure runs, HostPaths yields two null paths rather than throwing.
	/// </summary>
	static Func<(string espeakDll, string dataDirectory)> hostPaths = () => default;
	static Func<(Stream Stream, string CacheRoot)>? bundledData;
	static Action<string, Exception>? report;

	public static void Configure(
		bool enableItalianPronunciation,
		Action<string, Exception> diagnostics,
		Func<(string espeakDll, string dataDirectory)> nativePaths,
		Func<(Stream Stream, string CacheRoot)>? packagedData = null) {
		ItalianPronunciationEnabled = enableItalianPronunciation;
		report = diagnostics;
		hostPaths = nativePaths;
		bundledData = packagedData;
	}

	internal static void Report(string operation, Exception error) => report?.Invoke(operation, error);
	internal static (string espeakDll, string dataDirectory) HostPaths() => hostPaths();

	internal static string BundledDataDirectory() {
		var provider = bundledData ?? throw new InvalidOperationException("Missing eSpeak Pocket archive and cache provider.");
		var (stream, cacheRoot) = provider();
		// The provider's stream is disposed here after extraction; the zip reader leaves it open.
		using (stream)
			return EspeakPocketData.EnsureAvailable(stream, cacheRoot);
	}

	/// <summary>Returns indivisible web address ranges for Pocket chunking.</summary>
	public static List<(int Start, int End)> FindAddresses(string text, string language) {
		if (!EspeakPocketCodes.Handles(language, Engine))
			return [];
		return PocketWebAddresses.Ranges(text);
	}

	/// <summary>Returns whether the piece from <paramref name="begin"/> to <paramref name="end"/> intersects one of the sorted address ranges.</summary>
	public static bool IntersectsAddressRanges(List<(int Start, int End)> ranges, int begin, int end, ref int cursor)
		=> PocketWebAddresses.Intersects(ranges, begin, end, ref cursor);

	/// <summary>
	/// Prepares text for Pocket synthesis in the languages the Pocket engine handles;
	/// other languages only receive the optional approved rewrite.
	/// </summary>
	public static PreparedSpeechText Prepare(PreparedSpeechText text, string language, Func<PreparedSpeechText, string, PreparedSpeechText>? approved = null) {
		if (!EspeakPocketCodes.Handles(language, Engine))
			return approved?.Invoke(text, language) ?? text;
		EspeakPocketCodes.RequireAvailable(language);
		if (text.Spoken.Contains('\0'))
			throw new ArgumentException("Pocket text contains a null character.", nameof(text));

		// Every stage starts from the raw spoken text with no earlier edits, so all stage edits
		// share original-text offsets and can be merged.
		var source = new PreparedSpeechText(text.Spoken, text.Spoken, []);
		var rehearsal = EspeakPocketCodes.PrepareParagraph(source, language, Engine);
		var codes = EspeakPocketCodes.ApplyCore(source, language, Engine, true);
		var approvedRewrite = approved?.Invoke(source, language) ?? source;
		var normalized = PocketNumericText.NormalizeDigits(source);
		// Collects the numeric-text boundaries where the approved rewrite inserts text beginning
		// with whitespace right after a digit, so the numeric pass treats those places as number
		// boundaries.
		var approvedNumberBoundaries = approvedRewrite.Edits
			.Where(edit => edit.OriginalStart > 0 && char.IsDigit(source.Spoken[edit.OriginalStart - 1]) && edit.SpokenLength > 0 && char.IsWhiteSpace(approvedRewrite.Spoken[edit.SpokenStart]))
			.Select(edit => normalized.SpokenBoundary(edit.OriginalStart))
			.ToHashSet();
		var markers = PocketNumericText.Apply(normalized, language, Engine, approvedNumberBoundaries);
		// When the numeric pass changed nothing it returns the same instance, and the source
		// stands in; otherwise its edits are mapped back from digit-normalized offsets to source
		// offsets.
		var numeric = ReferenceEquals(markers, normalized) ? source : new PreparedSpeechText(source.Spoken, markers.Spoken, [
			.. markers.Edits.Select(edit => {
				var (start, length) = normalized.OriginalRange(edit.OriginalStart, edit.OriginalLength);
				return new SpeechTextEdit(start, length, edit.SpokenStart, edit.SpokenLength);
			})
		]);
		var punctuation = EspeakPocketCodes.PrepareParagraph(source, language, Engine, false, false, true, true);
		var addresses = FindAddresses(source.Spoken, language);
		var groupedIsbn = EspeakPocketCodes.PrepareGroupedIsbn(source, language, addresses);
		var nameInitials = EspeakPocketCodes.PrepareNameInitials(source, language);
		// Keep only the paragraph edits whose source span contains whitespace.
		var rehearsalAcrossWords = new PreparedSpeechText(source.Spoken, rehearsal.Spoken, rehearsal.Edits
			.Where(edit => HasWordBoundary(source.Spoken.AsSpan(edit.OriginalStart, edit.OriginalLength)))
			.ToArray());
		// Argument order is priority: on overlap an earlier stage wins, so ISBN and initials edits
		// beat the approved rewrite, and the full rehearsal only fills spans no other stage
		// claimed.
		var safe = MergeParagraph(source, groupedIsbn, nameInitials, approvedRewrite, punctuation, rehearsalAcrossWords, codes, numeric, rehearsal);
		var protectedRanges = new List<(int Start, int End)>(addresses.Count);
		foreach (var (addressStart, addressEnd) in addresses)
			protectedRanges.Add((safe.SpokenBoundary(addressStart), safe.SpokenBoundary(addressEnd)));
		// A standalone symbol, optionally followed by a variation selector, is
		// kept indivisible in the same sorted list as the address ranges.
		foreach (var edit in safe.Edits) {
			// Edit offsets are read against text.Spoken, which matches source.Spoken because
			// source was built from it.
			var lexical = text.Spoken.AsSpan(edit.OriginalStart, edit.OriginalLength);
			// A symbol is one character, a surrogate pair, or a character plus a text or emoji
			// variation selector; comma and full stop are excluded so they can still be split on.
			var symbolOnly = lexical.Length is 1 or 2 && lexical[0] is not ',' and not '.' && !char.IsLetterOrDigit(lexical[0])
				&& (lexical.Length == 1 || char.IsSurrogatePair(lexical[0], lexical[1]) || lexical[1] is '\uFE0E' or '\uFE0F');
			if (symbolOnly)
				protectedRanges.Add((edit.SpokenStart, edit.SpokenStart + edit.SpokenLength));
		}
		// The intersection check walks the ranges with a cursor, so address and symbol ranges must
		// be in one ascending list.
		protectedRanges.Sort();
		return EspeakPocketCodes.ApplyAccents(text.Then(safe), language, Engine, protectedRanges);
	}

	/// <summary>Returns true when the span contains whitespace.</summary>
	static bool HasWordBoundary(ReadOnlySpan<char> source) {
		foreach (var character in source)
			if (char.IsWhiteSpace(character))
				return true;
		return false;
	}

	/// <summary>Merges stage edits in original-text space, earlier stages winning on overlap, collapses a doubled space at each joint, then applies them once.</summary>
	static PreparedSpeechText MergeParagraph(PreparedSpeechText source, params PreparedSpeechText[] stages) {
		var edits = new List<(int Start, int Length, string Replacement)>();
		foreach (var stage in stages) {
			foreach (var edit in stage.Edits)
				edits.Add((edit.OriginalStart, edit.OriginalLength, stage.Spoken[edit.SpokenStart..(edit.SpokenStart + edit.SpokenLength)]));
		}
		if (edits.Count == 0)
			return source;

		// Marks original characters already claimed; an edit touching any claimed character is
		// dropped whole, never partly applied. An insertion touches the character it stands before.
		var covered = new bool[source.Spoken.Length];
		var accepted = new List<(int Start, int Length, string Replacement)>();
		foreach (var edit in edits) {
			if (covered.AsSpan(edit.Start, edit.Length == 0 && edit.Start < covered.Length ? 1 : edit.Length).Contains(true))
				continue;
			covered.AsSpan(edit.Start, edit.Length).Fill(true);
			accepted.Add(edit);
		}

		var output = new StringBuilder(source.Spoken.Length);
		var rebased = new List<SpeechTextEdit>(accepted.Count);
		var cursor = 0;
		// Accepted edits are applied in source order so copied gaps and cursor stay monotonic;
		// acceptance order only decided overlap.
		foreach (var edit in accepted.OrderBy(edit => edit.Start)) {
			output.Append(source.Spoken, cursor, edit.Start - cursor);
			var replacement = edit.Replacement.AsSpan();
			// Two adjacent edits can each bring a space; one is dropped and the recorded spoken
			// length shrinks to match.
			if (output.Length > 0 && output[^1] == ' ' && !replacement.IsEmpty && replacement[0] == ' ')
				replacement = replacement[1..];
			rebased.Add(new SpeechTextEdit(edit.Start, edit.Length, output.Length, replacement.Length));
			output.Append(replacement);
			cursor = edit.Start + edit.Length;
		}
		output.Append(source.Spoken, cursor, source.Spoken.Length - cursor);
		return new PreparedSpeechText(source.Spoken, output.ToString(), [.. rebased]);
	}

	/// <summary>Applies only the accent pass, without protected ranges.</summary>
	public static PreparedSpeechText PrepareAccents(PreparedSpeechText text, string language) =>
		EspeakPocketCodes.ApplyAccents(text, language, Engine, null);

	/// <summary>Prepares listening text as a single paragraph, without the numeric, approved-rewrite and accent passes.</summary>
	public static PreparedSpeechText PrepareLiteral(string text, string language) {
		EspeakPocketCodes.RequireAvailable(language);
		if (text.Contains('\0'))
			throw new ArgumentException("Listening text contains a null character.", nameof(text));
		return EspeakPocketCodes.PrepareParagraph(new PreparedSpeechText(text, text, []), language, Engine, false, true, false, true);
	}
}
