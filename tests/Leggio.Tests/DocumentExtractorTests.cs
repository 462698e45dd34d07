/*
 * Tests DocumentExtractor on files the tests create in a temporary folder: a Word document built
 * with the Open XML SDK, an ODT zip with hand-written content.xml, an HTML page, and plain-text
 * files in UTF-8 and Windows-1252. Each test checks the paragraphs read and selected metadata
 * keys. For bad input it checks the DocumentImportFailure carried by the thrown
 * DocumentImportException. xUnit builds a new instance for each test, so each test gets its own
 * folder, which Dispose deletes recursively. WriteDocx is internal and static so that
 * DocumentImportTests can reuse it.
 */
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Leggio.Documents;

namespace Leggio.Tests;

public sealed class DocumentExtractorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("leggio-docs").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Builds a package with one run per paragraph and sets the package title and creator, which
    /// the extractor reports as docx.title and docx.author; disposing the document when the method
    /// returns saves the file.
    /// </summary>
    internal static void WriteDocx(string path, string title, params string[] paragraphs)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(
            paragraphs.Select(text => new Paragraph(new Run(new Text(text))))));
        document.PackageProperties.Title = title;
        document.PackageProperties.Creator = "Grazia Deledda";
    }

    [Fact]
    public void ReadsDocxOdtAndHtmlWithTheirTitles()
    {
        var docx = Path.Combine(_folder, "canne.docx");
        WriteDocx(docx, "Canne al vento", "Primo capitolo.", "Secondo paragrafo.");
        var read = new DocumentExtractor().Read(docx);
        Assert.Equal(["Primo capitolo.", "Secondo paragrafo."], read.Paragraphs);
        Assert.Equal("Canne al vento", read.Metadata["docx.title"]);
        Assert.Equal("Grazia Deledda", read.Metadata["docx.author"]);

        var odt = Path.Combine(_folder, "nota.odt");
        // The archive holds only content.xml. The expected result shows that a heading counts as a
        // paragraph, text:s reads as one space, and spans join within their paragraph.
        using (var zip = ZipFile.Open(odt, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            writer.Write("""
                <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"
                    xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text>
                <text:h>Titolo</text:h><text:p>Uno<text:s/>due</text:p><text:p><text:span>Tre</text:span> <text:span>quattro</text:span></text:p>
                </office:text></office:body></office:document-content>
                """);
        Assert.Equal(["Titolo", "Uno due", "Tre quattro"], new DocumentExtractor().Read(odt).Paragraphs);

        // The style element and the head title give no paragraphs; &nbsp; becomes a plain space
        // and the inline b stays inside its div's paragraph.
        var html = Write("pagina.html", Encoding.UTF8.GetBytes(
            "<html lang=\"it\"><head><title>La &amp; pagina</title><style>p{}</style></head><body><p>Ciao&nbsp;mondo</p><div>Riga <b>due</b></div></body></html>"));
        var page = new DocumentExtractor().Read(html);
        Assert.Equal(["Ciao mondo", "Riga due"], page.Paragraphs);
        Assert.Equal("La & pagina", page.Metadata["html.title"]);
        Assert.Equal("it", page.Metadata["html.language"]);
    }

    [Fact]
    public void ReadsTxtInUtf8AndInALegacyCharset()
    {
        // Blank lines and surrounding spaces are dropped, and both \n and \r\n end a paragraph, so
        // this input gives exactly three paragraphs.
        var utf8 = new DocumentExtractor().Read(Write("a.txt", Encoding.UTF8.GetBytes("Città\n\n  perché  \r\nfine")));
        Assert.Equal(["Città", "perché", "fine"], utf8.Paragraphs);
        Assert.Equal("validated-utf8", utf8.Metadata["text.encoding.method"]);

        // Registered so that GetEncoding(1252) works, since .NET Core ships without the legacy
        // code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = string.Concat(Enumerable.Repeat(
            "Questa è una città dove la gente è felice perché c'è il sole e si mangia bene. Però la sera è più fresca.\n", 20));
        // The bytes are not valid UTF-8, so the extractor falls back to detection and records
        // "utfunknown" as the method; only the first line is compared.
        var legacy = new DocumentExtractor().Read(Write("b.txt", Encoding.GetEncoding(1252).GetBytes(text)));
        Assert.Equal(text.Split('\n')[0], legacy.Paragraphs[0]);
        Assert.Equal("utfunknown", legacy.Metadata["text.encoding.method"]);
    }

    [Fact]
    public void RefusesEmptyAmbiguousAndUnsupportedDocuments()
    {
        // Local helper: writes the bytes under the given name, expects the extractor to throw, and
        // returns the failure kind from the exception.
        DocumentImportFailure Refusal(string name, byte[] bytes) =>
            Assert.Throws<DocumentImportException>(() => new DocumentExtractor().Read(Write(name, bytes))).Failure;

        Assert.Equal(DocumentImportFailure.Empty, Refusal("vuoto.txt", Encoding.UTF8.GetBytes(" \n \n")));
        Assert.Equal(DocumentImportFailure.AmbiguousEncoding, Refusal("strano.txt", [0xe4, 0xf6, 0xfc, 0xdf, 0xe0, 0xe8]));
        // A bare PDF header is refused as Unsupported, while a .docx whose bytes are not a zip is
        // refused as InvalidContainer.
        Assert.Equal(DocumentImportFailure.Unsupported, Refusal("libro.pdf", Encoding.ASCII.GetBytes("%PDF-1.4")));
        Assert.Equal(DocumentImportFailure.InvalidContainer, Refusal("rotto.docx", Encoding.ASCII.GetBytes("not a zip")));
    }
}
