/*
 * Stores an imported book's chapters and import details, and turns chapters or table-of-contents
 * entries into positions in one running count of non-blank paragraphs across the book.
 * FirstParagraphFor builds on FirstParagraphForChapter.
 */
namespace LanriRix.Maui;

public sealed record BookContent(
    string Id,
    string Title,
    string Language,
    List<BookChapter> Chapters,
    string Author = "Autore sconosciuto",
    List<BookTableOfContentsEntry>? TableOfContents = null)
{
    /// <summary>
    /// Falls back to an empty list when TableOfContents is null, so callers need no null check.
    /// </summary>
    public IReadOnlyList<BookTableOfContentsEntry> AvailableTableOfContents =>
        TableOfContents ?? new List<BookTableOfContentsEntry>();

    public DateTimeOffset? ImportedAtUtc { get; init; }
    public string DocumentExtension { get; init; } = ".epub";
    public string? ParserRevision { get; init; }
    public Dictionary<string, string>? ImportMetadata { get; init; }
    public int ImportVersion { get; init; } = 1;
    public List<BookImportMap> ImportHistory { get; init; } = [];

    public int? FirstParagraphForChapter(int chapterIndex)
    {
        if (chapterIndex < 0 || chapterIndex >= Chapters.Count)
        {
            return null;
        }

        // Conta solo i paragrafi non vuoti dei capitoli precedenti.
        var startParagraph = 0;
        for (var index = 0; index < chapterIndex; index++)
        {
            startParagraph += Chapters[index].Paragraphs.Count(paragraph => !string.IsNullOrWhiteSpace(paragraph));
        }

        // A chapter holding only blank paragraphs yields null, even though its starting offset is
        // known.
        return Chapters[chapterIndex].Paragraphs.Any(paragraph => !string.IsNullOrWhiteSpace(paragraph)) ? startParagraph : null;
    }

    public int? FirstParagraphFor(BookTableOfContentsEntry entry)
    {
        var firstParagraph = FirstParagraphForChapter(entry.ChapterIndex);
        // Null also covers an out-of-range ChapterIndex, so indexing Chapters below cannot throw.
        if (firstParagraph is null)
        {
            return null;
        }

        var paragraphsInChapter = Chapters[entry.ChapterIndex].Paragraphs
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph))
            .ToList();
        // Example: ParagraphIndex 7 in a chapter with 3 non-blank paragraphs clamps to 2, and a
        // negative index clamps to 0.
        var paragraphOffset = Math.Clamp(entry.ParagraphIndex, 0, Math.Max(paragraphsInChapter.Count - 1, 0));
        return firstParagraph.Value + paragraphOffset;
    }
}
