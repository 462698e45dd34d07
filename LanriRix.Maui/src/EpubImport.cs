/*
 * Turns an EPUB archive into a BookContent made of titled chapters, paragraph lists and
 * table-of-contents positions. ReadCore opens the zip and rejects oversized archives and unsafe
 * entry names. It finds the package document through META-INF/container.xml and reads the
 * navigation document, either NCX or XHTML nav, into labelled targets. It then walks the spine in
 * order, turning each HTML document into chapters through ExternalEpubText.Extract in external
 * mode or through ReadingText otherwise, and records where each document and anchor landed.
 * Finally the navigation targets are mapped onto those chapter and paragraph indices, while
 * Reference and SafePath keep every resolved path inside the archive.
 */
using System;
using Leggio.Documents;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace LanriRix.Maui;

public static class EpubImport
{
    public const string ParserRevision = "leggio-epub-dom-2";

    /// <summary>
    /// Lenient mode: spine items missing from the manifest or not HTML are counted and skipped
    /// instead of failing, and each readable document yields at most one chapter via ReadingText.
    /// </summary>
    public static BookContent Read(string filename, string id, string displayName, Action<string>? diagnostic = null) =>
        ReadCore(filename, id, displayName, diagnostic, false, false);

    /// <summary>
    /// Strict mode: the file is first checked by DocumentExtractor, and problems surface as
    /// DocumentImportException; when splitChapters is true, navigation entries pointing into a
    /// document are handed to the extractor for that document.
    /// </summary>
    public static BookContent ReadExternal(string filename, string id, string displayName,
        Action<string>? diagnostic = null, bool splitChapters = true)
    {
        new DocumentExtractor().ValidateEpub(filename);
        return ReadCore(filename, id, displayName, diagnostic, true, splitChapters);
    }

    private static BookContent ReadCore(string filename, string id, string displayName,
        Action<string>? diagnostic, bool external, bool splitChapters)
    {
        using var zip = ZipFile.OpenRead(filename);
        // Declared uncompressed sizes are checked before any entry is read: more than 20,000
        // entries or more than 500,000,000 bytes in total rejects the whole file.
        if (zip.Entries.Count > 20000 || zip.Entries.Sum(e => e.Length) > 500_000_000)
        {
            throw new InvalidDataException(UiText.EpubTooLarge);
        }

        // Every entry name is checked, including ones nothing references, so one bad name rejects
        // the archive.
        foreach (var entry in zip.Entries)
        {
            SafePath(entry.FullName);
        }

        var container = Xml(zip, "META-INF/container.xml");
        // Only the first rootfile is used; all manifest hrefs are later resolved relative to this
        // package path.
        var rootPath = container.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")
            ?.Attribute("full-path")?.Value ?? throw new InvalidDataException(UiText.EpubMissing);
        var opf = Xml(zip, rootPath);
        // ToDictionary throws if two manifest items share an id.
        var manifest = opf.Descendants()
            .Where(e => e.Name.LocalName == "item" && e.Attribute("id") != null)
            .ToDictionary(e => e.Attribute("id")!.Value);
        // An EPUB 3 item whose properties contain the whitespace-separated token "nav" wins;
        // otherwise the item named by the spine's toc attribute, the EPUB 2 NCX, is used.
        var tocItem = manifest.Values.FirstOrDefault(item => item.Attribute("properties")?.Value
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Contains("nav") == true) ??
            manifest.GetValueOrDefault(opf.Descendants()
                .FirstOrDefault(element => element.Name.LocalName == "spine")?.Attribute("toc")?.Value ?? "");
        var tocEntries = new List<(string Label, string Path, string? Fragment)>();
        if (tocItem != null)
        {
            var tocPath = Resolve(rootPath, tocItem.Attribute("href")?.Value ?? "");
            if (tocItem.Attribute("media-type")?.Value == "application/x-dtbncx+xml")
            {
                // Descendants also visits nested navPoints, so the hierarchy is flattened in
                // document order; targets resolve relative to the NCX file, not the package.
                foreach (var point in Xml(zip, tocPath).Descendants().Where(element => element.Name.LocalName == "navPoint"))
                {
                    var label = point.Descendants().FirstOrDefault(element => element.Name.LocalName == "text")?.Value.Trim();
                    var source = point.Descendants().FirstOrDefault(element => element.Name.LocalName == "content")?.Attribute("src")?.Value ?? "";
                    var target = Reference(tocPath, source);
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        tocEntries.Add((label, target.Path, target.Fragment));
                    }
                }
            }
            else
            {
                var toc = new HtmlDocument();
                toc.LoadHtml(EntryText(zip, tocPath));
                // Only a nav whose epub:type or type holds the token "toc", case-insensitively, is
                // read, so landmarks or page lists are ignored.
                var nav = toc.DocumentNode.Descendants("nav").FirstOrDefault(node => node.Attributes.Any(attribute =>
                    (attribute.Name.Equals("epub:type", StringComparison.OrdinalIgnoreCase) ||
                     attribute.Name.Equals("type", StringComparison.OrdinalIgnoreCase)) &&
                    attribute.Value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Contains("toc", StringComparer.OrdinalIgnoreCase)));
                if (nav != null)
                {
                    foreach (var anchor in nav.Descendants("a"))
                    {
                        var source = anchor.GetAttributeValue("href", "");
                        // Whitespace is collapsed to single spaces; links whose label ends up
                        // empty are dropped.
                        var label = string.Join(" ", HtmlEntity.DeEntitize(anchor.InnerText).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
                        var target = Reference(tocPath, source);
                        if (label.Length != 0)
                        {
                            tocEntries.Add((label, target.Path, target.Fragment));
                        }
                    }
                }
            }
        }

        // anchorLocations is filled only in external mode and maps a document path plus fragment,
        // with "" meaning the document itself, to a chapter start; documentLocations gives each
        // document's first chapter and its id-to-paragraph map.
        var anchorLocations = new Dictionary<(string Path, string Anchor), (int Chapter, int Paragraph)>();
        var total = 0;
        var chapters = new List<BookChapter>();
        var documentLocations = new Dictionary<string, (int FirstChapter, IReadOnlyDictionary<string, int> Paragraphs)>(StringComparer.Ordinal);
        var spine = opf.Descendants().Where(e => e.Name.LocalName == "itemref").ToArray();
        // These counters feed only the diagnostic line.
        var missing = 0; var unsupported = 0; var readable = 0; var opened = 0; var withText = 0; var paragraphCount = 0;
        foreach (var item in spine)
        {
            if (!manifest.TryGetValue(item.Attribute("idref")?.Value ?? "", out var entry))
            {
                if (external) throw new DocumentImportException(DocumentImportFailure.Corrupt);
                missing++; continue;
            }
            var mediaType = entry.Attribute("media-type")?.Value;
            // Anything other than XHTML or HTML in the spine, such as an image page, aborts an
            // external import and is skipped otherwise.
            if (mediaType is not ("application/xhtml+xml" or "text/html"))
            {
                if (external) throw new DocumentImportException(DocumentImportFailure.UnsupportedEpubFeature);
                unsupported++; continue;
            }

            readable++;
            var href = entry.Attribute("href")?.Value ?? throw new InvalidDataException(UiText.EpubMissing);
            var resolved = Resolve(rootPath, href);
            var source = EntryText(zip, resolved);
            // This script- and style-free copy is used only for title search through
            // TitleCandidates; external extraction still receives the raw source.
            var withoutScripts = Regex.Replace(Regex.Replace(source, "<script\\b[^>]*>.*?</script>", " ",
                RegexOptions.IgnoreCase | RegexOptions.Singleline), "<style\\b[^>]*>.*?</style>", " ",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Returns capture group 1 of each match with markup stripped, keeping values longer
            // than one character.
            List<string> TitleCandidates(string pattern) => Regex.Matches(withoutScripts, pattern,
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(match => CleanMarkup(match.Groups[1].Value)).Where(value => value.Length > 1).ToList();

            var html = new HtmlDocument();
            html.LoadHtml(source);
            opened++;
            // ToArray snapshots the matches so nodes can be removed without altering the sequence
            // being iterated.
            foreach (var node in html.DocumentNode.SelectNodes("//script|//style")?.ToArray() ?? Array.Empty<HtmlNode>())
                node.Remove();
            if (external)
            {
                // Chapter count before extraction, used to tell whether this document produced
                // anything.
                var firstChapter = chapters.Count;
                foreach (var part in ExternalEpubText.Extract(source, splitChapters
                    ? tocEntries.Where(t => t.Path == resolved).Select(t => (t.Label, t.Fragment)).ToList()
                    : new List<(string, string?)>()))
                {
                    // Character total accumulates across all documents; passing 10,000,000 aborts
                    // the import.
                    total += part.Paragraphs.Sum(p => p.Length);
                    if (total > 10_000_000) throw new DocumentImportException(DocumentImportFailure.ExtractedTextTooLarge);
                    // Each fragment a part reports points to that part's first paragraph; a later
                    // part with the same fragment overwrites the earlier one.
                    foreach (var fragment in part.Fragments)
                        anchorLocations[(resolved, fragment)] = (chapters.Count, 0);
                    paragraphCount += part.Paragraphs.Count;
                    // Untitled chapters are numbered by position in the whole book, so the fifth
                    // chapter overall becomes "Capitolo 5".
                    chapters.Add(new BookChapter(part.Title ?? $"Capitolo {chapters.Count + 1}", part.Paragraphs));
                }
                if (chapters.Count > firstChapter)
                {
                    withText++;
                    // The paragraph map stays empty because external targets are found through
                    // anchorLocations, where the "" key covers links without a fragment.
                    documentLocations[resolved] = (firstChapter, new Dictionary<string, int>());
                    anchorLocations[(resolved, "")] = (firstChapter, 0);
                }
                continue;
            }
            // Falls back to the whole document when there is no body element.
            var (paragraphs, anchors) = ReadingText(html.DocumentNode.SelectSingleNode("//body") ?? html.DocumentNode);
            // Documents without text add no chapter and no documentLocations entry, so navigation
            // entries aimed at them are dropped later.
            if (paragraphs.Count > 0)
            {
                withText++;
                paragraphCount += paragraphs.Count;
                documentLocations[resolved] = (chapters.Count, anchors);
                // Title order: first h1–h3 heading, then the title element, then "Capitolo N".
                var title = TitleCandidates("<h[1-3]\\b[^>]*>(.*?)</h[1-3]>").FirstOrDefault()
                    ?? TitleCandidates("<title\\b[^>]*>(.*?)</title>").FirstOrDefault() ?? $"Capitolo {chapters.Count + 1}";
                chapters.Add(new BookChapter(title, paragraphs));
            }
        }
        diagnostic?.Invoke($"spine={spine.Length};manifest={manifest.Count};missing={missing};unsupported={unsupported};readable={readable};opened={opened};withText={withText};chapters={chapters.Count};paragraphs={paragraphCount}");
        // External imports get a typed failure; lenient ones get an InvalidDataException with the
        // empty-book text.
        if (chapters.Count == 0)
        {
            if (external) throw new DocumentImportException(DocumentImportFailure.NoExtractableText);
            throw new InvalidDataException(UiText.EmptyBook);
        }
        var tocLocations = new List<BookTableOfContentsEntry>();
        // For each navigation entry, external mode looks up the exact anchor; otherwise it uses
        // the document's first chapter plus the fragment's paragraph, or 0. A target already taken
        // keeps its first label: "Part I" and "Chapter 1" both at chapter 3, paragraph 0 leave
        // only "Part I".
        foreach (var entry in tocEntries)
        {
            if (documentLocations.TryGetValue(entry.Path, out var document))
            {
                (int Chapter, int Paragraph) location =
                    external && anchorLocations.TryGetValue((entry.Path, entry.Fragment ?? ""), out var anchorLocation)
                        ? anchorLocation
                        : (document.FirstChapter,
                            entry.Fragment != null && document.Paragraphs.TryGetValue(entry.Fragment, out var paragraph) ? paragraph : 0);
                if (!tocLocations.Any(candidate => candidate.ChapterIndex == location.Chapter &&
                        candidate.ParagraphIndex == location.Paragraph))
                {
                    tocLocations.Add(new BookTableOfContentsEntry(entry.Label, location.Chapter, location.Paragraph));
                }
            }
        }
        // Metadata comes from the first OPF element with that local name; language defaults to
        // "it-IT", and underscores become hyphens, so "en_US" becomes "en-US".
        return new BookContent(id, Text("title") ?? Path.GetFileNameWithoutExtension(displayName),
            (Text("language") ?? "it-IT").Replace('_', '-'), chapters,
            Text("creator") ?? "Autore sconosciuto", tocLocations)
        { ParserRevision = external ? ExternalEpubText.ParserRevision : null };

        // The DOCTYPE, with any bracketed internal subset, is removed first because with
        // DtdProcessing.Prohibit any DOCTYPE left would make the reader throw; no external
        // resources are resolved.
        XDocument Xml(ZipArchive archive, string path)
        {
            var source = EntryText(archive, path);
            using var reader = XmlReader.Create(new StringReader(Regex.Replace(source, "<!DOCTYPE[^>\\[]*(\\[[\\s\\S]*?\\]\\s*)?>", "", RegexOptions.IgnoreCase)), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(reader);
        }

        string Resolve(string documentPath, string href) =>
            Reference(documentPath, href).Path;

        string? Text(string name) => opf.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, pushing a closing marker for each element
    /// so block elements end a paragraph both when entered and when left, while inline content
    /// keeps accumulating into one paragraph.
    /// </summary>
    private static (List<string> Paragraphs, Dictionary<string, int> Anchors) ReadingText(HtmlAgilityPack.HtmlNode root)
    {
        var paragraphs = new List<string>();
        var anchors = new Dictionary<string, int>(StringComparer.Ordinal);
        var pendingAnchors = new List<string>();
        var text = new StringBuilder();
        // Ids seen before a paragraph attach to the next non-empty paragraph: in <p
        // id="a"></p><p>Hi</p>, "a" maps to the index of "Hi"; TryAdd keeps the first position of
        // a duplicate id.
        void Flush()
        {
            var paragraph = string.Join(" ", text.ToString().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            text.Clear();
            if (paragraph.Length == 0) return;
            foreach (var pendingAnchor in pendingAnchors) anchors.TryAdd(pendingAnchor, paragraphs.Count);
            pendingAnchors.Clear();
            paragraphs.Add(paragraph);
        }

        var stack = new Stack<(HtmlAgilityPack.HtmlNode Node, bool Closing)>();
        stack.Push((root, false));
        while (stack.TryPop(out var current))
        {
            var node = current.Node;
            var block = BlockElements.Contains(node.Name);
            if (current.Closing) { if (block) Flush(); continue; }

            // Eliminate non-readable sections outside the block walker as well;
            // a cover or wrapper containing <body> must not contribute text.
            if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Comment
                || node.Name is "head" or "script" or "style" or "noscript" or "template") continue;
            if (block) Flush();
            var fragment = node.GetAttributeValue("id", "");
            if (fragment.Length > 0) pendingAnchors.Add(fragment);
            // Text is decoded from entities; br only adds a space and never splits a paragraph.
            if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
                text.Append(HtmlEntity.DeEntitize(node.InnerText));
            else if (node.Name == "br")
                text.Append(' ');
            else
            {
                stack.Push((node, true));
                // Children are pushed in reverse so they pop in document order.
                for (var i = node.ChildNodes.Count - 1; i >= 0; i--)
                    stack.Push((node.ChildNodes[i], false));
            }
        }
        Flush();
        // Ids after the last text point to the final paragraph, and are dropped when there are no
        // paragraphs.
        foreach (var pendingAnchor in pendingAnchors)
            if (paragraphs.Count > 0) anchors.TryAdd(pendingAnchor, paragraphs.Count - 1);
        return (paragraphs, anchors);
    }

    // HtmlAgilityPack parses markup but is not an HTML renderer; clearly
    // block-level XHTML tags are therefore the paragraph boundary model.
    // Unknown inline tags must remain inline.
    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    { "p", "div", "li", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "section", "article",
      "header", "footer", "aside", "td", "th", "tr", "table", "ul", "ol", "dl", "dt", "dd", "pre",
      "figure", "figcaption", "address", "hr" };

    /// <summary>
    /// Rejects a leading slash, any backslash, any ".." segment and any colon, then returns the
    /// path unchanged so calls can be chained.
    /// </summary>
    internal static string SafePath(string path)
    {
        if (path.StartsWith('/') || path.Contains('\\') ||
            path.Split('/').Any(part => part == "..") || path.Contains(':'))
        {
            throw new InvalidDataException(UiText.InvalidPath);
        }
        return path;
    }

    private static string EntryText(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(SafePath(path)) ?? throw new InvalidDataException(UiText.EpubMissing);
        // Each entry read is capped at 15,000,000 bytes of declared uncompressed size.
        if (entry.Length > 15_000_000) throw new InvalidDataException(UiText.EpubTooLarge);
        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Splits off the fragment at the first '#' and any query at the first '?', unescapes the
    /// fragment and turns an empty one into null; an empty file part means the current document.
    /// Other hrefs resolve against a dummy base URI, where a host change rejects absolute links.
    /// For example "OEBPS/toc.ncx" with "text/ch1.xhtml#s%201" gives ("OEBPS/text/ch1.xhtml", "s
    /// 1").
    /// </summary>
    internal static (string Path, string? Fragment) Reference(string documentPath, string href)
    {
        var split = href.Split('#', 2);
        var file = split[0].Split('?', 2)[0];
        var fragment = split.Length == 2 && split[1].Length > 0 ? Uri.UnescapeDataString(split[1]) : null;
        if (string.IsNullOrWhiteSpace(file)) return (SafePath(documentPath), fragment);
        var baseUri = new Uri("https://epub.invalid/" + documentPath);
        var absolute = new Uri(baseUri, file);
        if (absolute.Host != baseUri.Host) throw new InvalidDataException(UiText.InvalidPath);
        return (SafePath(Uri.UnescapeDataString(absolute.AbsolutePath.TrimStart('/'))), fragment);
    }

    /// <summary>
    /// br becomes a newline and other tags a space; entities are decoded and whitespace collapsed,
    /// so "A&lt;br/&gt;B &lt;i&gt;c&lt;/i&gt;" becomes "A B c".
    /// </summary>
    internal static string CleanMarkup(string markup) =>
        string.Join(" ", HtmlEntity.DeEntitize(Regex.Replace(Regex.Replace(markup, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", " ", RegexOptions.Singleline)).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
