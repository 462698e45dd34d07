/*
 * Turns DOCX, ODT and HTML bytes into plain text plus a small metadata dictionary. Docx and Odt
 * share Walk, a stack-based depth-first traversal that reports each node once on entry and once on
 * exit, and both write newlines at paragraph boundaries. Html runs the same entry-and-exit stack
 * inline so it can drop whole subtrees.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;

namespace Leggio.Documents;

internal static class StructuredDocumentText
{
    public static (string Text, IReadOnlyDictionary<string, string> Metadata) Docx(byte[] bytes, CancellationToken ct)
    {
        using var stream = new MemoryStream(bytes);
        using var document = WordprocessingDocument.Open(stream, false);
        // A package without a main document body is reported as having no text.
        var body = document.MainDocumentPart?.Document?.Body ?? throw new DocumentImportException(DocumentImportFailure.Empty);
        var text = new StringBuilder();
        foreach (var (node, leaving) in Walk<OpenXmlElement>(body, node => node.ChildElements, ct))
        {
            // This is tested before the leaving check, so a paragraph writes a newline on entry
            // and again on exit; two paragraphs "a" and "b" give "\na\n\nb\n".
            if (node is Paragraph)
                text.AppendLine();
            if (leaving)
                continue;
            // Tabs and breaks become spaces so a line's words stay on one line.
            if (node is Text leaf)
                text.Append(leaf.Text);
            else if (node is TabChar or Break or CarriageReturn)
                text.Append(' ');
        }

        // Only non-empty core properties are recorded, under docx.* keys.
        var metadata = new Dictionary<string, string>();
        if (document.PackageProperties.Title is { Length: > 0 } title)
            metadata["docx.title"] = title;
        if (document.PackageProperties.Creator is { Length: > 0 } creator)
            metadata["docx.author"] = creator;
        if (document.PackageProperties.Language is { Length: > 0 } language)
            metadata["docx.language"] = language;
        return (text.ToString(), metadata);
    }

    public static (string Text, IReadOnlyDictionary<string, string> Metadata) Odt(byte[] bytes, CancellationToken ct)
    {
        using var stream = new MemoryStream(bytes);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // An archive without content.xml is reported as an invalid container.
        using var content = (archive.GetEntry("content.xml")
            ?? throw new DocumentImportException(DocumentImportFailure.InvalidContainer)).Open();
        // Whitespace-only text, such as the space between two spans, is kept.
        var document = XDocument.Load(content, LoadOptions.PreserveWhitespace);
        XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        // ToArray snapshots the matches because ReplaceWith edits the tree under a live
        // Descendants enumeration. Each matched element becomes plain spaces, so the walk below
        // only reads text nodes.
        foreach (var node in document.Descendants().Where(
                     e => e.Name == text + "s" || e.Name == text + "tab" || e.Name == text + "line-break").ToArray())
        {
            ct.ThrowIfCancellationRequested();
            // text:s repeats a space c times and defaults to one, so c="3" gives three spaces;
            // tabs and line breaks give one. A count outside 1 to 10,000 is refused before any
            // string is built.
            var count = node.Name == text + "s" ? (int?)node.Attribute(text + "c") ?? 1 : 1;
            if (count is < 1 or > 10_000)
                throw new DocumentImportException(DocumentImportFailure.Limit);
            node.ReplaceWith(new XText(new string(' ', count)));
        }

        var output = new StringBuilder();
        var paragraph = 0;
        // paragraph counts the text:p or text:h elements enclosing the node, so text outside every
        // paragraph or heading, such as in styles, is skipped.
        foreach (var (node, leaving) in Walk<XNode>(document, node => (node as XContainer)?.Nodes() ?? [], ct))
        {
            if (node is XElement element && (element.Name == text + "p" || element.Name == text + "h"))
            {
                output.AppendLine();
                paragraph += leaving ? -1 : 1;
            }
            else if (!leaving && paragraph > 0 && node is XText leaf)
                output.Append(leaf.Value);
        }
        return (output.ToString(), new Dictionary<string, string>());
    }

    /// <summary>
    /// Yields (node, false) on entry and (node, true) after all descendants. The exit marker is
    /// pushed before the children, and the children are pushed in reverse so they pop in document
    /// order: root A with children B and C yields A in, B in, B out, C in, C out, A out.
    /// </summary>
    private static IEnumerable<(T, bool)> Walk<T>(T root, Func<T, IEnumerable<T>> children, CancellationToken ct)
    {
        var pending = new Stack<(T Node, bool Leaving)>();
        pending.Push((root, false));
        while (pending.TryPop(out var item))
        {
            ct.ThrowIfCancellationRequested();
            yield return item;
            if (item.Leaving)
                continue;
            pending.Push((item.Node, true));
            foreach (var child in children(item.Node).Reverse())
                pending.Push((child, false));
        }
    }

    public static (string Text, IReadOnlyDictionary<string, string> Metadata) Html(byte[] bytes, CancellationToken ct)
    {
        var document = new HtmlDocument();
        using var stream = new MemoryStream(bytes);
        document.Load(stream, detectEncodingFromByteOrderMarks: true);
        var text = new StringBuilder();
        var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "tr", "section", "article", "blockquote", "pre", "br",
        };
        var pending = new Stack<(HtmlNode Node, bool Leaving)>();
        pending.Push((document.DocumentNode, false));
        while (pending.TryPop(out var item))
        {
            ct.ThrowIfCancellationRequested();
            var node = item.Node;
            // Returning before anything is pushed drops the whole subtree of script, style, head
            // and comment nodes.
            if (node.Name is "script" or "style" or "head")
                continue;
            if (node.NodeType == HtmlNodeType.Comment)
                continue;
            if (node.NodeType == HtmlNodeType.Text)
            {
                // Newlines inside a text node collapse to spaces too, so output newlines come only
                // from block elements.
                text.Append(Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " "));
                continue;
            }
            if (blocks.Contains(node.Name))
                text.Append('\n');
            // Table cells get a space on entry and exit so words in adjacent cells stay apart.
            if (node.Name is "td" or "th")
                text.Append(' ');
            if (item.Leaving)
                continue;
            pending.Push((node, true));
            for (var index = node.ChildNodes.Count - 1; index >= 0; index--)
                pending.Push((node.ChildNodes[index], false));
        }
        var metadata = new Dictionary<string, string>();
        // The title is read from the tree directly because head was skipped by the walk.
        var title = document.DocumentNode.SelectSingleNode("//title")?.InnerText;
        if (!string.IsNullOrWhiteSpace(title))
            metadata["html.title"] = HtmlEntity.DeEntitize(title).Trim();
        var language = document.DocumentNode.SelectSingleNode("//html")?.GetAttributeValue("lang", "");
        if (!string.IsNullOrWhiteSpace(language))
            metadata["html.language"] = language;
        // Within each line, runs of non-newline whitespace collapse to one space and the line is
        // trimmed; " a   b " becomes "a b". Empty lines are kept.
        var normalized = string.Join('\n', text.ToString().Split('\n')
            .Select(line => Regex.Replace(line, @"[^\S\n]+", " ").Trim()));
        return (normalized, metadata);
    }
}
