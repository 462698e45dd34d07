// Replacement for the Transformations.Text extractor (not served by any registry): the members the
// app calls, handing the HTML parsing on to HtmlAgilityPack.
using System.Text;
using HtmlAgilityPack;

namespace Transformations.Text;

public enum TableMode
{
    /// <summary>Each table row becomes one line, its cells separated by spaces.</summary>
    Linearize,
}

public sealed class ExtractionOptions
{
    public TableMode TableMode { get; init; } = TableMode.Linearize;
}

public sealed record ExtractionResult(bool IsSuccess, string Text, IReadOnlyList<string> Warnings);

public interface IFormatExtractor
{
    bool CanExtract(string fileName);

    ExtractionResult Extract(byte[] content, ExtractionOptions options);
}

/// <summary>Hands a document to the first extractor that accepts its file name.</summary>
public sealed class TextExtractor(IEnumerable<IFormatExtractor> extractors)
{
    private readonly IFormatExtractor[] _extractors = extractors.ToArray();

    public ExtractionResult GetText(string fileName, byte[] content, ExtractionOptions options)
    {
        var extractor = _extractors.FirstOrDefault(candidate => candidate.CanExtract(fileName));
        return extractor is null
            ? new ExtractionResult(false, "", [$"No extractor for {fileName}"])
            : extractor.Extract(content, options);
    }
}

/// <summary>
/// Plain text of an HTML document: block elements and line breaks end lines, table rows become
/// lines, entities are decoded, and script, style and head are left out.
/// </summary>
public sealed class HtmlExtractor : IFormatExtractor
{
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol", "dl", "dt", "dd", "tr", "table",
        "section", "article", "aside", "header", "footer", "nav", "blockquote", "pre", "figure", "figcaption",
        "hr", "br", "body", "html",
    };

    public bool CanExtract(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".html" or ".htm" or ".xhtml";

    public ExtractionResult Extract(byte[] content, ExtractionOptions options)
    {
        var document = new HtmlDocument();
        document.LoadHtml(Encoding.UTF8.GetString(content));
        var text = new StringBuilder();
        Append(document.DocumentNode, text);
        var lines = text.ToString().Split('\n').Select(line => string.Join(' ',
            line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));
        return new ExtractionResult(true, string.Join('\n', lines.Where(line => line.Length > 0)), []);
    }

    private static void Append(HtmlNode root, StringBuilder text)
    {
        var pending = new Stack<(HtmlNode Node, bool Leaving)>();
        pending.Push((root, false));
        while (pending.TryPop(out var item))
        {
            var node = item.Node;
            if (node.NodeType == HtmlNodeType.Comment || node.Name is "script" or "style" or "head")
                continue;
            if (node.NodeType == HtmlNodeType.Text)
            {
                text.Append(HtmlEntity.DeEntitize(node.InnerText));
                continue;
            }
            if (Blocks.Contains(node.Name))
                text.Append('\n');
            else if (node.Name is "td" or "th")
                text.Append(' ');
            if (item.Leaving)
                continue;
            pending.Push((node, true));
            for (var index = node.ChildNodes.Count - 1; index >= 0; index--)
                pending.Push((node.ChildNodes[index], false));
        }
    }
}
