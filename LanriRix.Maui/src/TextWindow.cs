/*
 * Splits paragraphs into slices of bounded length and returns a run of consecutive slices around
 * one slice, limited by a UTF-16 length budget. Slice indices serve as block indices for Around,
 * BlockForOffset and BlockForParagraph; empty paragraphs produce no slice.
 */
namespace LanriRix.Maui;

internal sealed class TextWindow
{
	internal int Count => slices.Count;
	internal sealed record Block(int Index, int Paragraph, int Offset, string Text);
	readonly string[] paragraphs;
	readonly List<(int Paragraph, int Offset, int Length)> slices = [];
	internal TextWindow(string[] paragraphs, int sliceCharacters = 4096)
	{
		// A limit of 1 could shrink a slice to length 0 at a surrogate pair, and the offset would
		// never advance.
		if (sliceCharacters < 2) throw new ArgumentOutOfRangeException(nameof(sliceCharacters));
		this.paragraphs = paragraphs;
		for (int p = 0; p < paragraphs.Length; p++)
			for (int offset = 0; offset < paragraphs[p].Length;)
			{
				int length = Math.Min(sliceCharacters, paragraphs[p].Length - offset);
				// When a slice would end between a high and a low surrogate, it is shortened by
				// one so the pair stays together.
				if (offset + length < paragraphs[p].Length && char.IsHighSurrogate(paragraphs[p][offset + length - 1])
					&& char.IsLowSurrogate(paragraphs[p][offset + length])) length--;
				slices.Add((p, offset, length)); offset += length;
			}
	}

	internal IReadOnlyList<Block> Around(int center, int budget = 32 * 1024)
	{
		if (Count == 0) return [];
		if (budget < 4096) throw new ArgumentOutOfRangeException(nameof(budget));
		center = Math.Clamp(center, 0, Count - 1);
		// The center slice is always included. Expansion then goes backward up to a third of the
		// budget, forward up to the full budget, and backward again with whatever is left. With
		// 4096-character slices and a budget of 32768, the window holds 1 slice before the center
		// and 6 after.
		int first = center, last = center + 1, utf16 = slices[center].Length;
		while (first > 0 && utf16 + slices[first - 1].Length <= budget / 3) { utf16 += slices[--first].Length; }
		while (last < Count && utf16 + slices[last].Length <= budget) utf16 += slices[last++].Length;
		while (first > 0 && utf16 + slices[first - 1].Length <= budget) utf16 += slices[--first].Length;
		return [.. Enumerable.Range(first, last - first).Select(i =>
		{ var (p, o, l) = slices[i]; return new Block(i, p, o, paragraphs[p].Substring(o, l)); })];
	}
	internal int BlockForOffset(int paragraph, int offset)
	{
		int exact = slices.FindIndex(s => s.Paragraph == paragraph && offset >= s.Offset && offset < s.Offset + s.Length);
		// Offsets past the paragraph's end fall back to its last slice, and a paragraph with no
		// slices falls back to block 0.
		return exact < 0 ? Math.Max(0, slices.FindLastIndex(s => s.Paragraph == paragraph)) : exact;
	}
	internal int BlockForParagraph(int paragraph) => Math.Max(0, slices.FindIndex(s => s.Paragraph == paragraph));

}
