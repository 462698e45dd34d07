/*
 * Checks whether a stored span still lines up with a list of paragraphs by rebuilding the covered
 * text and comparing it with the saved quote.
 */
using System.Linq;

namespace LanriRix.Maui;

/// <summary>
/// Visible span inside a rendered reflow book. The primary address is the
/// compact text coordinate (paragraph, offset, length); <see cref="Quote"/> is
/// the integrity check.
/// </summary>
public sealed record BookTextAnchor(
    string Projection,
    int Paragraph,
    int Offset,
    int Length,
    string Quote,
    int? EndParagraph = null,
    int? EndOffset = null)
{
    public bool Matches(System.Collections.Generic.IReadOnlyList<string> paragraphs)
    {
        // Bounds checks run before any indexing, so bad coordinates return false instead of
        // throwing.
        if (Paragraph < 0 || Paragraph >= paragraphs.Count
            || Offset < 0 || Length < 0
            || Offset > paragraphs[Paragraph].Length)
            return false;
        if (EndParagraph is int end)
        {
            if (end <= Paragraph || end >= paragraphs.Count || EndOffset is not int endOff ||
                endOff < 0 || endOff > paragraphs[end].Length)
                return false;
            // For example, Paragraph 1, Offset 3, end 3 and EndOffset 2 rebuild p1[3..] + "\n\n" +
            // p2 + "\n\n" + p3[..2].
            string text = paragraphs[Paragraph][Offset..]
                + "\n\n" + string.Join("\n\n", paragraphs.Skip(Paragraph + 1).Take(end - Paragraph - 1)
                    .Append(paragraphs[end][..endOff]));
            return Length == text.Length && Quote == text;
        }
        // An EndOffset without an EndParagraph fails here, and the length check keeps Substring
        // from throwing.
        return EndOffset is null && Length <= paragraphs[Paragraph].Length - Offset
            && string.Equals(Quote, paragraphs[Paragraph].Substring(Offset, Length),
                System.StringComparison.Ordinal);
    }
}
