using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using HtmlAgilityPack;
using Leggio.Documents;
using Transformations.Text;

namespace LanriRix.Maui;

/// <summary>Extracts ordered, per-chapter paragraphs from EPUB XHTML through the pinned extractor.</summary>
internal static class ExternalEpubText
{
  /// <summary>One chapter contribution. Only the first non-empty row records its TOC target.</summary>
  public sealed record Part(string? Title, List<string> Paragraphs, List<string> Fragments);
  // Changing chapter segmentation must invalidate cached chapter indexes.
  internal const string ParserRevision = "transformations-2.0.4.6-epub-chapters-1";

  internal static IReadOnlyList<Part> Extract(string source, IReadOnlyList<(string Title, string? Fragment)> targets)
  {
    var document = new HtmlDocument();
    document.LoadHtml(source);
    // Boundaries correspond to manifest/NCX targets.
    var body = document.DocumentNode.SelectSingleNode("//body");
    // Content starts just after the '>' closing the body start tag; with no body the whole source
    // is used.
    int contentStart = body is null ? 0 : source.IndexOf('>', body.StreamPosition) + 1;
    int contentEnd = body is null ? source.Length : source.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
    // A missing or misplaced closing tag falls back to the end of the source.
    if (contentEnd < contentStart) contentEnd = source.Length;
    var starts = new SortedDictionary<int, (string? Title, List<string> Fragments)>();
    // The opening boundary always exists and takes the first fragment-less target's title, or null
    // when none.
    starts[contentStart] = (targets.FirstOrDefault(t => t.Fragment is null).Title, []);
    // Duplicate ids resolve to the first element in document order.
    var anchors = document.DocumentNode.Descendants()
      .Where(n => n.Attributes["id"] is not null)
      .GroupBy(n => n.GetAttributeValue("id", ""), StringComparer.Ordinal)
      .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    // Targets whose anchor is missing or lies outside the body are dropped silently.
    foreach (var target in targets.Where(t => t.Fragment is not null))
      if (anchors.TryGetValue(target.Fragment!, out var node) && node.StreamPosition >= contentStart
        && node.StreamPosition < contentEnd)
      {
        // Several targets on one anchor share a boundary; the first non-null title wins and every
        // fragment is recorded.
        if (!starts.TryGetValue(node.StreamPosition, out var chapter))
          starts[node.StreamPosition] = chapter = (target.Title, new());
        else if (chapter.Title is null) starts[node.StreamPosition] = chapter = (target.Title, chapter.Fragments);
        chapter.Fragments.Add(target.Fragment!);
      }
    var boundaries = starts.Keys.ToList();
    var parts = new List<Part>();
    var pending = new List<string>();
    string? title = null;
    var extractor = new TextExtractor([new HtmlExtractor()]);
    string ExtractText(string fragment)
    {
      var result = extractor.GetText("chapter.html",
        System.Text.Encoding.UTF8.GetBytes($"<html><body>{fragment}</body></html>"),
        new ExtractionOptions { TableMode = TableMode.Linearize });
      if (!result.IsSuccess) throw new DocumentImportException(DocumentImportFailure.ProviderFailed);
      // Preserve the project's whole-document warning policy per extracted chapter.
      if (result.Warnings.Count > 0) throw new DocumentImportException(DocumentImportFailure.ExternalExtractionWarning);
      // 10,000,000 characters is the cap for one extraction; the chapter loop applies it to the running
      // total.
      if (result.Text.Length > 10_000_000)
        throw new DocumentImportException(DocumentImportFailure.ExtractedTextTooLarge);
      return result.Text;
    }
    // One HTML extractor pass fixes chapter boundaries; equivalently chapter-bounded passes must reassemble the
    // same canonical text.
    var whole = ExtractText(source[contentStart..contentEnd]);
    var extractedTotal = 0;
    for (int index = 0; index < boundaries.Count; index++)
    {
      var chapter = starts[boundaries[index]];
      pending.AddRange(chapter.Fragments);
      // A chapter that yields no paragraphs passes its title and fragments on to the next
      // non-empty chapter.
      title = chapter.Title ?? title;
      int boundaryEnd = index + 1 < boundaries.Count ? boundaries[index + 1] : contentEnd;
      var text = boundaries.Count == 1 ? whole :
        ExtractText(source[boundaries[index]..boundaryEnd]);
      extractedTotal += text.Length;
      if (extractedTotal > 10_000_000)
        throw new DocumentImportException(DocumentImportFailure.ExtractedTextTooLarge);
      // CRLF, lone CR and LF are all line breaks; each trimmed non-empty line becomes one
      // paragraph.
      var paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
      if (paragraphs.Count == 0) continue;
      parts.Add(new(title, paragraphs, pending));
      pending = [];
      title = null;
    }
    // Fragment-only navigation points close the active chapter rather than polluting the next one.
    if (parts.Count > 0) parts[^1].Fragments.AddRange(pending);
    // Comparing normalized non-whitespace characters means splitting mid-markup that changes the
    // text is rejected rather than returned.
    if (!whole.Normalize().Where(c => !char.IsWhiteSpace(c)).SequenceEqual(
      string.Concat(parts.SelectMany(part => part.Paragraphs)).Normalize().Where(c => !char.IsWhiteSpace(c))))
      throw new DocumentImportException(DocumentImportFailure.ExternalExtractionWarning);
    return parts;
  }
}
