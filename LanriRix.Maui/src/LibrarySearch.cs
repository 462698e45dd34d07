/*
 * Filters books by a whitespace-separated query, keeping a book when every term appears in its
 * title or its author. Matching uses the current culture and ignores case and nonspacing marks
 * such as accents. A null or blank query returns the input list itself.
 */
namespace LanriRix.Maui;
public static class LibrarySearch
{
    public static IReadOnlyList<CatalogBook> Filter(IReadOnlyList<CatalogBook> books, string query)
    {
        var terms = (query ?? string.Empty).Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return books;
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        return books.Where(book => terms.All(term =>
            compare.IndexOf(book.Title, term,
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace) >= 0 ||
            compare.IndexOf(book.Author, term,
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)).ToArray();
    }
}
