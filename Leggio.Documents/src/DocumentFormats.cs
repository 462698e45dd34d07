namespace Leggio.Documents;

/// <summary>
/// One document format the readers accept: its file extension, MIME type and Apple uniform type.
/// </summary>
public sealed record DocumentFormatEntry(string Extension, string MimeType, string AppleContentType);

/// <summary>
/// The formats read by the app (EPUB) and by <see cref="DocumentExtractor"/>.
/// </summary>
public static class DocumentFormats
{
    public static IReadOnlyList<DocumentFormatEntry> All { get; } =
    [
        new(".epub", "application/epub+zip", "org.idpf.epub-container"),
        new(".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "org.openxmlformats.wordprocessingml.document"),
        new(".odt", "application/vnd.oasis.opendocument.text", "org.oasis-open.opendocument.text"),
        new(".html", "text/html", "public.html"),
        new(".htm", "text/html", "public.html"),
        new(".txt", "text/plain", "public.plain-text"),
    ];

    /// <summary>The file name's extension in lower case with its dot, or empty when it has none.</summary>
    public static string Extension(string fileName) => Path.GetExtension(fileName).ToLowerInvariant();
}
