/*
 * Writes a minimal EPUB 3 zip at the given path and returns that path. The archive holds the
 * mimetype entry, a container.xml pointing at OEBPS/content.opf, a package listing a nav document
 * plus one item per chapter, and one XHTML file per chapter with an h1 heading followed by a p for
 * each paragraph. The chapter index links the manifest ids, spine itemrefs, nav links and file
 * names: chapter 0 is c0, c0.xhtml everywhere.
 */
using System.IO.Compression;

namespace Leggio.Tests;

/// <summary>Small documents built on disk for the tests.</summary>
internal static class TestFiles
{
    /// <summary>
    /// An EPUB 3 with a nav table of contents and one XHTML document per chapter; with
    /// brokenSpine its spine also names an item the manifest lacks.
    /// </summary>
    internal static string Epub(string path, string title, (string Heading, string[] Paragraphs)[] chapters,
        bool brokenSpine = false)
    {
        // Create mode opens the file as new, so the path must not exist yet.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string text)
        {
            // Disposing each writer before the next CreateEntry is needed, since Create mode
            // allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        // Written first, so it is the archive's first entry.
        Entry("mimetype", "application/epub+zip");
        Entry("META-INF/container.xml", """
            <?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
            <rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>
            """);
        var items = string.Concat(chapters.Select((_, i) => $"<item id=\"c{i}\" href=\"c{i}.xhtml\" media-type=\"application/xhtml+xml\"/>"));
        // With brokenSpine, two chapters give itemrefs c0, c1, missing, and no manifest item has
        // the id missing.
        var spine = string.Concat(chapters.Select((_, i) => $"<itemref idref=\"c{i}\"/>")) + (brokenSpine ? "<itemref idref=\"missing\"/>" : "");
        Entry("OEBPS/content.opf", $"""
            <?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
            <dc:title>{title}</dc:title><dc:creator>Italo Svevo</dc:creator><dc:language>it</dc:language></metadata>
            <manifest><item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/>{items}</manifest><spine>{spine}</spine></package>
            """);
        var links = string.Concat(chapters.Select((c, i) => $"<li><a href=\"c{i}.xhtml\">{c.Heading}</a></li>"));
        Entry("OEBPS/nav.xhtml", $"<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"><body><nav epub:type=\"toc\"><ol>{links}</ol></nav></body></html>");
        for (var i = 0; i < chapters.Length; i++)
            Entry($"OEBPS/c{i}.xhtml", $"<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{chapters[i].Heading}</title></head><body><h1>{chapters[i].Heading}</h1>"
                + string.Concat(chapters[i].Paragraphs.Select(p => $"<p>{p}</p>")) + "</body></html>");
        return path;
    }
}
