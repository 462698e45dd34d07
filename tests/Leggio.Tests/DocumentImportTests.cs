/*
 * Tests DocumentImport.Read, which turns a file into a book with title, author, chapters and
 * parser revision, and turns extractor refusals into InvalidDataException carrying the UiText
 * message. EPUBs come from TestFiles.Epub. A broken spine forces the custom fallback parser, which
 * reports itself through the optional diagnostics callback. Single-file formats become one
 * chapter, with the book title taken from document metadata or else from the file name.
 */
using System.Text;
using LanriRix.Maui;

namespace Leggio.Tests;

public sealed class DocumentImportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("leggio-import").FullName;

    // Reading a document consults the preferences (the default language), which the host's
    // Essentials stand-ins keep.
    static DocumentImportTests() =>
        Leggio.Host.Essentials.Install(Directory.CreateTempSubdirectory("leggio-import-data").FullName, new Leggio.Host.UiThread());

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Two chapters for the EPUB test: each first item becomes a chapter title and each array
    /// becomes that chapter's paragraphs.
    /// </summary>
    private static readonly (string, string[])[] Chapters =
    [
        ("Prefazione", ["Io sono il dottore.", "Il paziente scrive."]),
        ("Il fumo", ["L'ultima sigaretta.", "Un'altra ancora."]),
    ];

    [Fact]
    public void ReadsAnEpubThroughTheExternalReaderAndThroughTheFallback()
    {
        var external = DocumentImport.Read(TestFiles.Epub(Path.Combine(_folder, "a.epub"), "La coscienza", Chapters), "a", "a.epub");
        Assert.Equal("La coscienza", external.Title);
        Assert.Equal("Italo Svevo", external.Author);
        // The external reader's revision starts with "transformations-", while the fallback sets a
        // fixed revision, so the assertions tell the two paths apart.
        Assert.StartsWith("transformations-", external.ParserRevision);
        Assert.Equal(["Prefazione", "Il fumo"], external.Chapters.Select(c => c.Title));
        Assert.Contains("L'ultima sigaretta.", external.Chapters[1].Paragraphs);
        Assert.Equal(2, external.AvailableTableOfContents.Count);

        var diagnostics = new List<string>();
        var fallback = DocumentImport.Read(TestFiles.Epub(Path.Combine(_folder, "b.epub"), "La coscienza", Chapters, brokenSpine: true),
            "b", "b.epub", diagnostics.Add);
        Assert.Equal("leggio-epub-dom-2", fallback.ParserRevision);
        Assert.Contains(diagnostics, line => line.StartsWith("format=.epub;fallback=custom"));
        // The fallback yields one extra paragraph before the chapter text, so that paragraph is
        // skipped before comparing.
        Assert.Equal(["Io sono il dottore.", "Il paziente scrive."], fallback.Chapters[0].Paragraphs.Skip(1));
    }

    [Fact]
    public void ReadsADocxAndATxtIntoOneChapterTitledLikeTheBook()
    {
        var docxPath = Path.Combine(_folder, "senilita.docx");
        DocumentExtractorTests.WriteDocx(docxPath, "Senilità", "Emilio Brentani.", "Angiolina.");
        var docx = DocumentImport.Read(docxPath, "d", "senilita.docx");
        Assert.Equal("Senilità", docx.Title);
        Assert.Equal(".docx", docx.DocumentExtension);
        Assert.Equal(["Emilio Brentani.", "Angiolina."], docx.Chapters.Single().Paragraphs);

        var txtPath = Path.Combine(_folder, "appunti.txt");
        File.WriteAllText(txtPath, "Prima riga.\n\nSeconda riga.");
        var txt = DocumentImport.Read(txtPath, "t", "appunti.txt");
        // A .txt has no title in its content, so the file name without its extension becomes the
        // title.
        Assert.Equal("appunti", txt.Title);
        Assert.Equal(["Prima riga.", "Seconda riga."], txt.Chapters.Single().Paragraphs);
    }

    [Fact]
    public void RefusalsCarryTheUserFacingMessage()
    {
        string Refusal(string name, byte[] bytes)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, bytes);
            // DocumentImport rethrows extractor failures as InvalidDataException; only its message
            // is compared with the UiText strings.
            return Assert.Throws<InvalidDataException>(() => DocumentImport.Read(path, "x", name)).Message;
        }

        Assert.Equal(UiText.UnsupportedDocument, Refusal("libro.pdf", Encoding.ASCII.GetBytes("%PDF-1.4")));
        Assert.Equal(UiText.DocumentNoText, Refusal("vuoto.txt", Encoding.UTF8.GetBytes("\n \n")));
        Assert.Equal(UiText.DocumentEncodingUnknown, Refusal("strano.txt", [0xe4, 0xf6, 0xfc, 0xdf, 0xe0, 0xe8]));
    }
}
