/*
 * Rejoins paragraphs that were split in the middle of a sentence. Continues decides whether one
 * paragraph carries on from the previous one. Apply first scans about the first quarter of the
 * book's words and rebuilds only if that sample holds a connected pair. It then merges each run of
 * connected paragraphs, remaps table-of-contents indices through a per-chapter map, and stamps
 * ImportVersion on every path.
 */
using System.Globalization;
using System.Text;

namespace LanriRix.Maui;

internal static class ParagraphRecovery
{
	internal const int CurrentVersion = 3;
	internal const int SamplePercent = 25;

	internal static bool Continues(string left, string right)
	{
		// Closing quotes and brackets are stripped from the left text before its last character is
		// checked. So "said," followed by "and then" continues, but "End.»" followed by "and" does
		// not.
		ReadOnlySpan<char> trimmed = right.AsSpan().TrimStart();
		if (trimmed.IsEmpty)
			return false;
		ReadOnlySpan<char> closedText = left.AsSpan().TrimEnd();
		while (!closedText.IsEmpty && "»”’\"')]}".Contains(closedText[closedText.Length - 1]))
			closedText = closedText[..(closedText.Length - 1)].TrimEnd();
		if (closedText.IsEmpty || closedText[^1] is '!' or '.' or '?' or '…')
			return false;
		// A right side made only of detached punctuation, such as ", ", counts as a continuation.
		// Otherwise the first character after that punctuation must be a lowercase letter.
		bool detached = IsDetachedPunctuation(trimmed[0]);
		while (!trimmed.IsEmpty && IsDetachedPunctuation(trimmed[0]))
			trimmed = trimmed[1..].TrimStart();
		return trimmed.IsEmpty
			? detached
			: Rune.TryGetRuneAt(right, right.Length - trimmed.Length, out Rune value)
				&& Rune.GetUnicodeCategory(value) == UnicodeCategory.LowercaseLetter;
	}

	private static bool IsDetachedPunctuation(char value) => value is '!' or ',' or '.' or ':' or ';' or '?' or '…';

	internal static BookContent Apply(BookContent book, Action<string>? diagnostic = null)
	{
		int[][] wordCounts = book.Chapters.Select(chapter => chapter.Paragraphs.Select(ReadingWordCount.Count).ToArray()).ToArray();
		long totalWords = wordCounts.Sum(chapter => chapter.Sum(static count => (long)count));
		// Rounds up, so 1000 words give (25000+99)/100 = 250, and 3 words still give 1.
		long sampleLimit = (totalWords * SamplePercent + 99) / 100;
		// A paragraph that a contents entry points at is never joined onto the paragraph before
		// it, so its anchor survives.
		var targets = book.AvailableTableOfContents.Select(static entry => (entry.ChapterIndex, entry.ParagraphIndex)).ToHashSet();
		bool Connected(int chapterIndex, int paragraphIndex)
			=> paragraphIndex + 1 < book.Chapters[chapterIndex].Paragraphs.Count
				&& !targets.Contains((chapterIndex, paragraphIndex + 1))
				&& Continues(book.Chapters[chapterIndex].Paragraphs[paragraphIndex], book.Chapters[chapterIndex].Paragraphs[paragraphIndex + 1]);
		long sampledWords = 0;
		bool needsRepair = false;
		// Connected is tested before a paragraph's words are added. The paragraph that crosses the
		// limit is still checked, and the scan stops at the first connected pair.
		for (int c = 0; c < book.Chapters.Count && sampledWords < sampleLimit && !needsRepair; c++)
			for (int p = 0; p < wordCounts[c].Length && sampledWords < sampleLimit; sampledWords += wordCounts[c][p++])
				if (Connected(c, p)) { needsRepair = true; break; }
		if (!needsRepair)
		{
			diagnostic?.Invoke($"recovery=skipped;samplePercent={SamplePercent};joined=0");
			return book with { ImportVersion = CurrentVersion };
		}

		var chapters = new List<BookChapter>();
		var indices = new List<int[]>();
		int joined = 0;
		for (int c = 0; c < book.Chapters.Count; c++)
		{
			var original = book.Chapters[c];
			var paragraphs = new List<string>();
			// Maps each original paragraph index to the index of the merged paragraph that now
			// holds it.
			var map = new int[original.Paragraphs.Count];
			for (int p = 0; p < original.Paragraphs.Count; p++)
			{
				string paragraph = original.Paragraphs[p];
				if (!Connected(c, p))
				{
					map[p] = paragraphs.Count;
					paragraphs.Add(paragraph);
					continue;
				}
				var builder = new StringBuilder(paragraph.TrimEnd());
				map[p] = paragraphs.Count;
				// The inner loop advances p through the run, and the outer for then steps past its
				// last member.
				while (Connected(c, p))
				{
					p++;
					joined++;
					map[p] = paragraphs.Count;
					var next = original.Paragraphs[p].AsSpan().TrimStart();
					// No space is inserted before leading detached punctuation, so "word" plus ",
					// then" becomes "word, then".
					if (!next.IsEmpty && !IsDetachedPunctuation(next[0]))
						builder.Append(' ');
					builder.Append(next);
					// Trailing whitespace is cut only while another paragraph will be appended, so
					// the final piece keeps its own.
					if (Connected(c, p))
						while (builder.Length > 0 && char.IsWhiteSpace(builder[^1]))
							builder.Length--;
				}
				paragraphs.Add(builder.ToString());
			}
			indices.Add(map);
			chapters.Add(original with { Paragraphs = paragraphs });
		}
		// A null contents list stays null. Entries whose indices fall outside the maps are kept
		// unchanged.
		var contents = book.TableOfContents?.Select(entry => entry.ChapterIndex >= 0 && entry.ChapterIndex < indices.Count && entry.ParagraphIndex >= 0 && entry.ParagraphIndex < indices[entry.ChapterIndex].Length
			? entry with { ParagraphIndex = indices[entry.ChapterIndex][entry.ParagraphIndex] }
			: entry).ToList();
		diagnostic?.Invoke($"recovery=applied;samplePercent={SamplePercent};joined={joined}");
		return book with { Chapters = chapters, TableOfContents = contents, ImportVersion = CurrentVersion };
	}
}
