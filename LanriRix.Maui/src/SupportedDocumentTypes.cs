/*
 * Derives the accepted extensions, MIME types and content types from DocumentFormats.All and adds
 * two extra MIME types for RTF and Markdown.
 */
namespace LanriRix.Maui;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class SupportedDocumentTypes
{
    public const string EpubExtension = ".epub";
    public const string EpubAppleContentType = "org.idpf.epub-container";

    /// <summary>
    /// The two aliases are checked first, then a case-insensitive match against the formats; a null
    /// or unknown type gives null.
    /// </summary>
    public static string? ExtensionForMime(string? mime) => mime?.ToLowerInvariant() switch
    {
        "text/rtf" => ".rtf",
        "text/x-markdown" => ".md",
        _ => Leggio.Documents.DocumentFormats.All.FirstOrDefault(f => f.MimeType.Equals(mime, StringComparison.OrdinalIgnoreCase))?.Extension
    };

    /// <summary>
    /// The extension is lowercased before lookup, so "Book.EPUB" is checked as ".epub", and blank
    /// names are rejected.
    /// </summary>
    public static bool Accepts(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) &&
        Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    public static IReadOnlyList<string> Extensions { get; } = Leggio.Documents.DocumentFormats.All
        .Select(f => f.Extension)
        .ToArray();

    public static IReadOnlyList<string> AppleContentTypes { get; } = Leggio.Documents.DocumentFormats.All
        .Select(f => f.AppleContentType)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The alias MIME types are appended so they are offered alongside the formats' own types.
    /// </summary>
    public static IReadOnlyList<string> MimeTypes { get; } = Leggio.Documents.DocumentFormats.All
        .Select(f => f.MimeType)
        .Concat(["text/rtf", "text/x-markdown"])
        .Distinct()
        .ToArray();
}
