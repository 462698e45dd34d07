/*
 * Turns a file into BookContent. EPUB goes to an external reader first and falls back to the
 * built-in EPUB reader; every other format goes through DocumentExtractor as a single chapter.
 * Read then runs paragraph recovery on the result. Import failures are rethrown as
 * InvalidDataException, with a UiText message key chosen by failure kind.
 */
using System.IO;
using System.IO.Compression;
using Leggio.Documents;

namespace LanriRix.Maui;

public static class DocumentImport
{
    public static BookContent Read(string path, string id, string filename, Action<string>? diagnostic = null) =>
        ParagraphRecovery.Apply(ReadRaw(path, id, filename, diagnostic), diagnostic);

    internal static BookContent ReadRaw(string path, string id, string filename, Action<string>? diagnostic = null)
    {
        // Recorded both in the diagnostic line and on the returned content for non-EPUB imports.
        const string parserRevision = "transformations-2.0.4.6-txt-utfunknown-2.7.0-projection-4";
        var extension = DocumentFormats.Extension(filename);
        try
        {
            if (extension == ".epub")
            {
                try
                {
                    return EpubImport.ReadExternal(path, id, filename, diagnostic, true);
                }
                catch (DocumentImportException error) when (
                    error.Failure is DocumentImportFailure.InvalidPackage or
                        DocumentImportFailure.EmptyDocument or
                        DocumentImportFailure.UnsupportedStructure)
                {
                    diagnostic?.Invoke($"format=.epub;fallback=custom;reason={error.Failure}");
                    // Only these three failure kinds fall back; other import failures, including
                    // any thrown by this fallback, reach the outer catch and are mapped there.
                    return EpubImport.Read(path, id, filename, diagnostic) with
                    {
                        ParserRevision = EpubImport.ParserRevision
                    };
                }
            }
            var extracted = new DocumentExtractor().Read(path);
            // Returns the first non-blank metadata value in key order; for a DOCX with a blank
            // docx.title but a set title, the title value wins.
            string? Field(params string[] keys) => keys.Select(key => extracted.Metadata.GetValueOrDefault(key)).FirstOrDefault(value =>
                !string.IsNullOrWhiteSpace(value));
            var title = Field("docx.title", "pdf.title", "odt.title", "html.title", "title") ??
                Path.GetFileNameWithoutExtension(filename);
            var author = Field("docx.author", "pdf.author", "odt.author", "author") ?? "Unknown author";
            var language = Field("docx.language", "odt.language", "html.language", "language") ??
                ReaderSettings.DefaultLanguage;
            diagnostic?.Invoke($"format={extension};paragraphs={extracted.Paragraphs.Count};parser={parserRevision}");
            return new BookContent(
                id,
                title,
                language,
                [new BookChapter(title, extracted.Paragraphs.ToList())],
                author)
            {
                DocumentExtension = extension,
                ParserRevision = parserRevision,
                ImportMetadata = extracted.Metadata.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value)
            };
        }
        catch (DocumentImportException error)
        {
            // Maps each failure kind to a user-facing message key, and any unlisted kind to
            // DocumentInvalid.
            var key = error.Failure switch
            {
                DocumentImportFailure.UnsupportedFormat => UiText.UnsupportedDocument,
                DocumentImportFailure.LimitExceeded => UiText.DocumentTooLarge,
                DocumentImportFailure.UnknownCharset => UiText.DocumentEncodingUnknown,
                DocumentImportFailure.EmptyDocument => UiText.DocumentNoText,
                DocumentImportFailure.UnsupportedProtection => UiText.DocumentProtected,
                _ => UiText.DocumentInvalid
            };
            throw new InvalidDataException(key, error);
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            PlaybackLog.WriteException("DocumentImport.caught", error);
            throw new InvalidDataException(UiText.DocumentInvalid, error);
        }
    }
}
