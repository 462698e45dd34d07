/*
 * Finds every case-insensitive, non-overlapping occurrence of a trimmed query across a list of
 * paragraphs, recording each hit's paragraph, offset, length and position as a fraction of all
 * text. It then cuts a short excerpt around a hit. A modal page hosts a panel built from the
 * search state, paragraphs and read callback. The page forwards its appearing and disappearing
 * events to that panel.
 */
namespace LanriRix.Maui;

public readonly record struct BookSearchMatch(int ParagraphIndex, int Offset, int Length, double Fraction);
public readonly record struct BookSearchExcerpt(string Before, string Match, string After);

public static class BookSearch
{
    public static IReadOnlyList<BookSearchMatch> Find(IReadOnlyList<string> paragraphs, string query, CancellationToken cancellationToken = default)
    {
        var normalized = query?.Trim() ?? string.Empty;
        if (normalized.Length == 0) return [];
        var results = new List<BookSearchMatch>();
        // Summed as long so that many paragraphs cannot overflow int; this total is the
        // denominator of Fraction.
        long total = paragraphs.Sum(text => (long)text.Length);
        long offset = 0;
        for (var p = 0; p < paragraphs.Count; p++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = paragraphs[p];
            var start = 0;
            // The search advances past each hit, so "aaaa" searched for "aa" yields offsets 0 and
            // 2 only.
            while (start <= text.Length - normalized.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var index = text.IndexOf(normalized, start, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                // Position is counted over the whole book: a hit at index 5 in paragraph 1, after
                // a 100-character paragraph 0 with 200 characters in total, gives 105/200 = 0.525.
                results.Add(new BookSearchMatch(p, index, normalized.Length, total > 0 ? (double)(offset + index) / total : 0));
                start = index + normalized.Length;
            }
            offset += text.Length;
        }
        return results;
    }

    public static BookSearchExcerpt Excerpt(string text, BookSearchMatch match)
    {
        // Window of up to 60 characters before and 100 after the match, clamped to the text.
        var start = Math.Max(0, match.Offset - 60);
        var end = Math.Min(text.Length, match.Offset + match.Length + 100);
        // Widens by one character so that neither edge splits a surrogate pair.
        if (start > 0 && char.IsLowSurrogate(text[start])) start--;
        if (end < text.Length && char.IsLowSurrogate(text[end])) end++;
        var prefix = start > 0 ? "…" : "";
        return new(
            prefix + text[start..match.Offset],
            text.Substring(match.Offset, match.Length),
            text[(match.Offset + match.Length)..end] + (end < text.Length ? "…" : ""));
    }
}

public sealed class BookSearchBar : SearchBar
{
    public static void ConfigureNativeSearch()
    {
    }
}

public sealed class LibrarySearchBar : SearchBar
{
    public LibrarySearchBar()
    {
    }
}

public sealed class BookSearchPage : ContentPage
{
    readonly BookSearchPanel panel;
    readonly Action dismissed;

    public BookSearchPage(BookSearchState state, IReadOnlyList<string> paragraphs,
        Func<BookSearchMatch, bool, Task> read, Action dismissed)
    {
        this.dismissed = dismissed;
        Title = UiText.SearchBook;
        // The close callback removes this page from the modal navigation stack.
        panel = new(this, state, paragraphs, read, () => Navigation.PopModalAsync());
        Content = panel;
        SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.All);
    }

    public void CancelSearch() => panel.CancelSearch();

    protected override void OnAppearing()
    {
        base.OnAppearing();
        panel.Appear();
    }

    protected override void OnDisappearing()
    {
        // The panel is notified before the dismissed callback runs.
        panel.Disappear();
        dismissed();
        base.OnDisappearing();
    }
}
