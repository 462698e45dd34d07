/*
 * Groups sentences into synthesis requests. Without pocket word timing, each sentence is its own
 * request. With it, consecutive sentences merge while their total stays at or under 16 words. A
 * sentence over 16 words is emitted alone.
 */
using System.Text.RegularExpressions;

namespace LanriRix.Maui;

readonly record struct LocalSpeechRequest(
	int Start,
	int Length,
	int Words,
	int SentenceCount,
	ReadingSentence FirstSentence);

static class LocalSpeechRequests
{
	internal const int PocketMaximumWords = 16;

	/// <summary>
	/// Counts hyphen- or apostrophe-joined runs such as "well-known" as one word, with a 100 ms
	/// match timeout.
	/// </summary>
	static readonly Regex Words = new(
		@"[\p{L}\p{N}][\p{L}\p{N}\p{M}]*(?:[-‐‑'’][\p{L}\p{N}][\p{L}\p{N}\p{M}]*)*",
		RegexOptions.CultureInvariant,
		TimeSpan.FromMilliseconds(100));

	internal static IReadOnlyList<LocalSpeechRequest> Create(string text, bool pocketWordTiming)
	{
		var requests = new List<LocalSpeechRequest>();
		LocalSpeechRequest? pending = null;
		foreach (var sentence in ReadingSentences.Split(text))
		{
			var words = pocketWordTiming
				? Words.Matches(text[sentence.Start..(sentence.Start + sentence.Length)]).Count
				: 0;
			// Example: pending 10 words plus a 7-word sentence makes 17, so the pending request is
			// flushed first.
			if (pending is { } current && (!pocketWordTiming || current.Words + words > PocketMaximumWords))
			{
				requests.Add(current);
				pending = null;
			}
			var combined = pending is { } existing
				? existing with
				{
					Length = sentence.Start + sentence.Length - existing.Start,
					Words = existing.Words + words,
					SentenceCount = existing.SentenceCount + 1,
				}
				: new(sentence.Start, sentence.Length, words, 1, sentence);
			pending = combined;
			// A sentence of exactly 16 words stays pending and can still be flushed by the next
			// one.
			if (!pocketWordTiming || words > PocketMaximumWords)
			{
				requests.Add(combined);
				pending = null;
			}
		}
		if (pending is { } final)
			requests.Add(final);
		return requests;
	}
}
