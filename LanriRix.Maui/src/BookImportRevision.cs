/*
 * Carries reading positions, bookmarks and notes across a re-import of a book whose text has
 * changed. AttachHistory matches each old paragraph's whitespace-free text against the new book to
 * build a map from old paragraphs to new character points. It stores that map in the new book's
 * ImportHistory under a projection computed from the old non-blank paragraphs, and rebases older
 * maps onto the new text. Position and RestoreProgressAsync use these maps to move the saved
 * reading position, and ResolveAnchor uses them to move an annotation anchor.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Transformations.Text;

namespace LanriRix.Maui;

internal static class BookImportRevision
{
	/// <summary>
	/// The projection is computed from the non-blank paragraphs only, so blank paragraphs do not
	/// change it.
	/// </summary>
	internal static string Projection(BookContent book)
		=> ReadingPositionSyncCoordinator.StableBookId(Paragraphs(book));
	internal static string[] Paragraphs(BookContent book)
		=> book.Chapters.SelectMany(c => c.Paragraphs).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
    /// <summary>
    /// Joins the paragraphs with "\n\n" into raw Text and keeps Canonical, the same text with all
    /// whitespace removed. Offsets maps each Canonical index to its raw index, and Starts holds
    /// each paragraph's raw start. Example: "ab" and "c d" give Text "ab\n\nc d", Starts [0,4],
    /// Canonical "abcd" and Offsets [0,1,4,6].
    /// </summary>
    private sealed class ImportText
    {
        internal readonly string[] Paragraphs;
        internal readonly string Text;
        internal readonly string Canonical;
        internal readonly int[] Starts;
        internal readonly int[] Offsets;

        internal ImportText(string[] paragraphs)
        {
            Paragraphs = paragraphs;
            Text = string.Join("\n\n", paragraphs);
            Starts = new int[paragraphs.Length];
			for (var index = 1; index < paragraphs.Length; index++)
				Starts[index] = Starts[index - 1] + paragraphs[index - 1].Length + 2;
            var builder = new StringBuilder(Text.Length);
            var offsets = new List<int>(Text.Length);
            for (var raw = 0; raw < Text.Length; raw++)
            {
                if (!char.IsWhiteSpace(Text[raw]))
                {
                    builder.Append(Text[raw]);
                    offsets.Add(raw);
                }
            }
            Canonical = builder.ToString();
            Offsets = offsets.ToArray();
        }

        /// <summary>
        /// An index past the end of Canonical maps to the end of Text. With the example, Point(2)
        /// gives raw 4, which is (1,0), and Point(4) gives raw 7, which is (1,3).
        /// </summary>
        internal BookImportPoint Point(int canonical) => PointAtRaw(canonical < Offsets.Length
            ? Offsets[Math.Max(0, canonical)] : Text.Length);

        internal int Raw(BookImportPoint point) => Starts.Length > 0
            ? Starts[Math.Clamp(point.Paragraph, 0, Starts.Length - 1)] + point.Offset : 0;

        /// <summary>
        /// The binary search finds the last paragraph starting at or before raw. A position inside
        /// the separator is clamped to the end of the preceding paragraph, so raw 3 in the example
        /// gives (0,2).
        /// </summary>
        internal BookImportPoint PointAtRaw(int raw)
        {
            if (Starts.Length == 0) return new BookImportPoint(0, 0);
            raw = Math.Clamp(raw, 0, Text.Length);
            var index = Array.BinarySearch(Starts, raw);
            if (index < 0) index = ~index - 1;
            index = Math.Max(0, index);
            return new BookImportPoint(index, Math.Clamp(raw - Starts[index], 0, Paragraphs[index].Length));
        }
    }

    internal static BookContent AttachHistory(BookContent previous, BookContent replacement, string? cloudProjection = null)
    {
        var oldParagraphs = Paragraphs(previous);
        var target = new ImportText(Paragraphs(replacement));
        if (oldParagraphs.Length == 0 || target.Paragraphs.Length == 0)
            throw new InvalidDataException(UiText.EmptyBook);
        // When the whitespace-free texts are identical, each old paragraph maps to its running
        // position directly, with no search.
        var oldText = string.Concat(oldParagraphs.Select(WithoutWhitespace));
        var exact = oldText == target.Canonical;
        var points = new BookImportPoint[oldParagraphs.Length];
        var rawCursor = 0;
        var searchCursor = 0;
        for (var index = 0; index < oldParagraphs.Length; index++)
        {
            var fragment = WithoutWhitespace(oldParagraphs[index]);
            // Searching from the end of the previous match keeps the matches in order, so a
            // repeated paragraph maps to its next occurrence.
            var match = exact ? rawCursor : target.Canonical.IndexOf(fragment, searchCursor, StringComparison.Ordinal);
            if (match < 0)
                match = (int)((long)rawCursor * target.Canonical.Length / Math.Max(1, oldText.Length));
            points[index] = target.Point(match);
            rawCursor += fragment.Length;
            searchCursor = Math.Min(target.Canonical.Length, match + fragment.Length);
        }
        var projection = Projection(previous);
        var history = replacement.ImportHistory.ToList();
        // Older maps that the replacement does not already carry are rebased. Each old point is
        // routed through this import's map for its paragraph, and its offset is then added in the
        // new raw text.
        foreach (var old in previous.ImportHistory.Where(old => history.All(saved => saved.Projection != old.Projection)))
            history.Add(old with
            {
                Paragraphs = old.Paragraphs.Select(point => target.PointAtRaw(
                    target.Raw(points[Math.Clamp(point.Paragraph, 0, points.Length - 1)]) + point.Offset)).ToArray()
            });
        // Any earlier map under the previous projection is replaced by the one just built. The
        // cloud's projection, when different, receives the same points.
        history.RemoveAll(old => old.Projection == projection);
        history.Add(new BookImportMap(projection, previous.ImportVersion, points));
        if (cloudProjection is not null && cloudProjection != projection)
        {
            history.RemoveAll(old => old.Projection == cloudProjection);
            history.Add(new BookImportMap(cloudProjection, previous.ImportVersion, points));
        }
        return replacement with { ImportHistory = history };
    }

    internal static (int Paragraph, int? Sentence) Position(BookContent book, BookImportMap map, int paragraph)
    {
        var paragraphs = Paragraphs(book);
        if (paragraphs.Length == 0 || map.Paragraphs.Length == 0) return (0, null);
        // The paragraph index is the old one and is clamped into the map. The mapped offset then
        // picks a sentence through ReadingSentences.
        var point = map.Paragraphs[Math.Clamp(paragraph, 0, map.Paragraphs.Length - 1)];
        var index = Math.Clamp(point.Paragraph, 0, paragraphs.Length - 1);
        return (index, ReadingSentences.At(paragraphs[index], Math.Clamp(point.Offset, 0, paragraphs[index].Length))?.Index);
    }

    private sealed record ProgressUpgrade(int Version, int Paragraph, int? Sentence);

    internal static async Task RestoreProgressAsync(BookContent book)
    {
        // Progress is upgraded at most once per import version. The version defaults to 1 when
        // nothing is stored.
        var versionKey = "reading-import-version." + book.Id;
        var pendingKey = "reading-import-upgrade." + book.Id;
        var from = Preferences.Get(versionKey, 1);
        if (from >= book.ImportVersion) return;
        if (Preferences.ContainsKey("reading-progress." + book.Id))
        {
            ProgressUpgrade? pending = null;
            try
            {
                pending = JsonSerializer.Deserialize<ProgressUpgrade>(
                    Preferences.Get(pendingKey, "null"));
            }
            catch (JsonException ex)
            {
                PlaybackLog.WriteException("document.upgrade.progress-journal", ex, 0, -1,
                    $"bookId={book.Id};from={from};to={book.ImportVersion}", nameof(RestoreProgressAsync));
            }
            // The converted position is journaled under pendingKey before it is applied. A rerun
            // for the same version reuses that result instead of remapping a position that was
            // already converted.
            if (pending?.Version != book.ImportVersion)
            {
                var savedParagraph = Preferences.Get("reading-progress." + book.Id, 0);
                var savedSentence = ReaderSettings.ReadingSentence(book.Id, savedParagraph);
                (savedParagraph, savedSentence) = await Task.Run(() =>
                    book.ImportHistory.LastOrDefault(map => map.Version == from)
                            is { } map && map.Paragraphs.Where((point, index) => point.Paragraph != index || point.Offset != 0).Any()
                        ? Position(book, map, savedParagraph) : (savedParagraph, savedSentence));
                pending = new ProgressUpgrade(book.ImportVersion, savedParagraph, savedSentence);
                Preferences.Set(pendingKey, JsonSerializer.Serialize(pending));
            }
            ReaderSettings.SetReadingProgress(book.Id, pending.Paragraph, pending.Sentence, false);
        }
        Preferences.Set(versionKey, book.ImportVersion);
        Preferences.Remove(pendingKey);
    }

    internal static void AcceptProgressVersion(string book, int version)
    {
        Preferences.Set("reading-import-version." + book, version);
        Preferences.Remove("reading-import-upgrade." + book);
    }

    internal static BookTextAnchor? ResolveAnchor(BookContent book, BookTextAnchor anchor)
    {
        var paragraphs = Paragraphs(book);
        var current = Projection(book);
        // An anchor made for the current text is kept only if it still matches the paragraphs.
        if (anchor.Projection == current)
            return anchor.Matches(paragraphs) ? anchor : null;
        var map = book.ImportHistory.FirstOrDefault(map => map.Projection == anchor.Projection);
        if (map is null || anchor.Paragraph < 0 || anchor.Paragraph >= map.Paragraphs.Length || anchor.Offset < 0)
            return null;
        var text = new ImportText(paragraphs);
        var raw = text.Raw(map.Paragraphs[anchor.Paragraph]) + anchor.Offset;
        // A bookmark without a length or quote needs only its mapped point.
        if (anchor.Length == 0 && anchor.Quote.Length == 0)
        {
            var point = text.PointAtRaw(raw);
            return new BookTextAnchor(current, point.Paragraph, point.Offset, 0, "", null, null);
        }
        var quote = WithoutWhitespace(anchor.Quote);
        if (quote.Length == 0) return null;
        // The search finds the first Canonical character at or after the mapped raw position. If
        // the quote does not start there, the search falls back to the whole text, and the anchor
        // is accepted only when that text contains exactly one occurrence.
        var start = Array.BinarySearch(text.Offsets, Math.Clamp(raw, 0, text.Text.Length));
        if (start < 0) start = ~start;
        if (start > text.Canonical.Length || !text.Canonical.AsSpan(start).StartsWith(quote, StringComparison.Ordinal))
        {
            start = text.Canonical.IndexOf(quote, StringComparison.Ordinal);
            if (start < 0 || text.Canonical.IndexOf(quote, start + 1, StringComparison.Ordinal) >= 0) return null;
        }
        var startPoint = text.Point(start);
        // The end point is the raw position just after the quote's last non-whitespace character.
        var endPoint = text.PointAtRaw(text.Offsets[start + quote.Length - 1] + 1);
        if (startPoint.Paragraph == endPoint.Paragraph)
        {
            var value = paragraphs[startPoint.Paragraph][startPoint.Offset..endPoint.Offset];
            return new BookTextAnchor(current, startPoint.Paragraph, startPoint.Offset, value.Length, value, null, null);
        }
        // A quote that spans paragraphs keeps the raw slice, separators included, and records its
        // end paragraph and offset.
        var crossedRaw = text.Text[text.Raw(startPoint)..text.Raw(endPoint)];
        return new BookTextAnchor(current, startPoint.Paragraph, startPoint.Offset, crossedRaw.Length,
            crossedRaw, endPoint.Paragraph, endPoint.Offset);
    }

    private static string WithoutWhitespace(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
}
