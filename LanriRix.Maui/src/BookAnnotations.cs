/*
 * Keeps per-book bookmarks and notes as versioned entries and merges copies from several devices
 * deterministically. Each edit, including a delete, adds a version with a new random version id,
 * and Merge keeps one version per entry id. Save and Delete build their results through Merge, and
 * Serialize and Deserialize bound the JSON size and apply the same Validate checks.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanriRix.Maui;

public sealed record BookAnnotationDocument(int SchemaVersion, string BookId, List<BookAnnotation> Entries)
{
    public static BookAnnotationDocument Empty(string bookId) => new(1, bookId, []);
}

public sealed record BookAnnotation(
    string Id,
    string Version,
    BookAnnotationKind Kind,
    string Text,
    BookTextAnchor? Anchor,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    string DeviceId,
    bool Deleted = false);

/// <summary>Deterministic annotation merge and validation.</summary>
public static class BookAnnotations
{
    /// <summary>
    /// Formats as two-digit year, month, day and 24-hour time in the offset carried by now, with
    /// invariant digits.
    /// </summary>
    public static string DefaultBookmarkName(DateTimeOffset now) =>
        now.ToString("yy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public static BookAnnotationDocument Merge(string bookId, params BookAnnotationDocument[] documents)
    {
        foreach (BookAnnotationDocument document in documents)
            Validate(document, bookId);

        List<BookAnnotation> winners = [];
        // Entries are grouped by id, then by version within each id; copies of one version from
        // different documents must serialize identically or the merge throws.
        foreach (IGrouping<string, BookAnnotation> identity in documents.SelectMany(d => d.Entries).GroupBy(e => e.Id, StringComparer.Ordinal))
        {
            BookAnnotation[] versions = identity
                .GroupBy(e => e.Version, StringComparer.Ordinal)
                .Select(g =>
                {
                    BookAnnotation first = g.First();
                    if (g.Any(e => SerializeEntry(e) != SerializeEntry(first)))
                        throw new InvalidDataException("Annotation version mismatch.");
                    return first;
                })
                .ToArray();

            // A tombstone wins regardless of timestamps, and among several deleted versions the
            // ordinally smallest version string is picked so every device makes the same choice.
            if (versions.Any(e => e.Deleted))
                winners.Add(versions.Where(e => e.Deleted)
                    .OrderBy(e => e.Version, StringComparer.Ordinal)
                    .First());
            else
                winners.Add(versions
                    .OrderBy(e => e.ModifiedAt)
                    .ThenBy(e => e.Version, StringComparer.Ordinal)
                    .Last());
        }

        return new(1, bookId, winners
            .OrderBy(e => e.Id, StringComparer.Ordinal)
            .ThenBy(e => e.Version, StringComparer.Ordinal)
            .ToList());
    }

    public static BookAnnotationDocument Save(
        BookAnnotationDocument source,
        string device,
        BookAnnotationKind kind,
        string text,
        BookTextAnchor? anchor,
        string? id = null,
        DateTimeOffset? now = null)
    {
        Validate(source, source.BookId);
        CloudLibrary.SafeId(device);
        if (string.IsNullOrWhiteSpace(text) || text.Length > 100_000)
            throw new InvalidDataException("Invalid annotation text.");
        // Ids are 32 hex digits; the version id is always new, so each save yields a distinct
        // version.
        id ??= Guid.NewGuid().ToString("N");
        CloudLibrary.SafeId(id);
        BookAnnotation[] existing = source.Entries.Where(e => e.Id == id).ToArray();
        if (existing.Any(e => e.Deleted))
            throw new InvalidOperationException("Deleted annotation.");
        DateTimeOffset modified = now ?? DateTimeOffset.UtcNow;
        // If the clock reads at or before the latest existing ModifiedAt T, modified becomes T
        // plus one tick, so Merge always prefers this save.
        if (existing.Length > 0 && modified <= existing.Max(e => e.ModifiedAt))
            modified = existing.Max(e => e.ModifiedAt).AddTicks(1);
        // CreatedAt keeps the earliest creation time among existing versions, and only a first
        // save uses the modified time.
        BookAnnotation entry = new(
            id,
            Guid.NewGuid().ToString("N"),
            kind,
            text,
            anchor,
            existing.Length == 0 ? modified : existing.Min(e => e.CreatedAt),
            modified,
            device);
        // Merging the one-entry document into the source replaces that id's previous version with
        // this one and keeps the result sorted.
        return Merge(source.BookId, source, new BookAnnotationDocument(1, source.BookId, [entry]));
    }

    public static BookAnnotationDocument Delete(
        BookAnnotationDocument source, string id, string device)
    {
        BookAnnotation? existing = source.Entries.FirstOrDefault(e => e.Id == id);
        // Unknown ids and already deleted entries leave the document untouched.
        if (existing == null || existing.Deleted)
            return source;
        // Save adds a newer version first; that version then becomes a tombstone with empty text
        // and no anchor, which Validate allows only because Deleted is set.
        BookAnnotationDocument saved = Save(
            source, device, existing.Kind, existing.Text, existing.Anchor, id);
        return saved with
        {
            Entries = saved.Entries.Select(e => e.Id == id
                ? e with { Deleted = true, Text = string.Empty, Anchor = null }
                : e).ToList()
        };
    }

    public static byte[] Serialize(BookAnnotationDocument document)
    {
        Validate(document, document.BookId);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document);
        if (bytes.Length > 10_000_000)
            throw new InvalidDataException("Annotations too large.");
        return bytes;
    }

    public static BookAnnotationDocument Deserialize(byte[] bytes, string bookId)
    {
        // The size limit is checked before parsing, and a JSON null body is rejected rather than
        // returned.
        if (bytes.Length > 10_000_000)
            throw new InvalidDataException("Annotations too large.");
        var document = JsonSerializer.Deserialize<BookAnnotationDocument>(bytes)
            ?? throw new InvalidDataException("Invalid annotations.");
        Validate(document, bookId);
        return document;
    }

    static string SerializeEntry(BookAnnotation entry) => JsonSerializer.Serialize(entry);
    static void Validate(BookAnnotationDocument document, string bookId)
    {
        if (document.SchemaVersion != 1 || document.BookId != bookId
            || document.Entries == null || document.Entries.Count > 20_000)
            throw new InvalidDataException("Invalid annotation document.");
        CloudLibrary.SafeId(bookId);
        foreach (BookAnnotation entry in document.Entries)
        {
            if (entry == null || entry.Text == null || entry.Text.Length > 100_000
                || !Enum.IsDefined(entry.Kind)
                || (!entry.Deleted && string.IsNullOrWhiteSpace(entry.Text)))
                throw new InvalidDataException("Invalid annotation.");
            CloudLibrary.SafeId(entry.Id);
            CloudLibrary.SafeId(entry.Version);
            CloudLibrary.SafeId(entry.DeviceId);
            BookTextAnchor? anchor = entry.Anchor;
            // An anchor's Length must equal its quote's length, EndParagraph and EndOffset must be
            // both set or both null, and a set end must lie in a later paragraph than the start.
            if (anchor != null && (anchor.Projection == null || anchor.Quote == null || anchor.Paragraph < 0
                || anchor.Offset < 0 || anchor.Length < 0 || anchor.Length != anchor.Quote.Length
                || anchor.EndParagraph != null != (anchor.EndOffset != null)
                || anchor.EndParagraph <= anchor.Paragraph || anchor.EndOffset < 0))
                throw new InvalidDataException("Invalid annotation anchor.");
        }
    }
}

public enum BookAnnotationKind
{
    Bookmark,
    Note,
}
