/*
 * Immutable records describe a book catalog, chapters as paragraph lists, and contents entries
 * that locate a chapter and paragraph by index.
 */
namespace LanriRix.Maui;

public sealed record CatalogBook(
    string Id,
    string Title,
    string Author,
    string Language,
    string JsonResource,
    string ProgressSummary = "")
{
    public DateTimeOffset? ImportedAtUtc { get; init; }
}

public sealed record BookCatalog(List<CatalogBook> Books);

public sealed record BookChapter(string Title, List<string> Paragraphs);

/// <summary>
/// Omitting ParagraphIndex makes the entry point at paragraph index 0.
/// </summary>
public sealed record BookTableOfContentsEntry(string Title, int ChapterIndex, int ParagraphIndex = 0);
