namespace LanriRix.Maui;

/// <summary>Split and placing running text into the same sentence coordinates used by synchronized playback.</summary>
public static class ReadingSentences
{
    /// <summary>Text without a linguistic terminator, including a final phrase without one, is one sentence.</summary>
    public static IReadOnlyList<ReadingSentence> Split(string text)
    {
        // Sentence ranges are contiguous because each end becomes the next start. Whitespace-only
        // ranges are dropped but still advance the start.
        var sentences = new List<ReadingSentence>();
        int start = 0;
        foreach (int end in PiperStartupText.SentenceEnds(text))
        {
            // The index is the position among kept sentences, so indices stay dense after a range
            // is dropped.
            if (!string.IsNullOrWhiteSpace(text[start..end])) sentences.Add(new ReadingSentence(sentences.Count, start, end - start));
            start = end;
        }
        return sentences;
    }

    /// <summary>The clipped part of a sentence that one paragraph displays.</summary>
    internal static string VisibleLabel(string paragraph, ReadingSentence sentence, int blockOffset, int blockLength)
    {
        // The sentence range is intersected with the block, and there is no overlap when end <=
        // start.
        int start = Math.Max(sentence.Start, blockOffset), end = Math.Min(sentence.Start + sentence.Length, blockOffset + blockLength);
        return end <= start ? string.Empty : paragraph[start..end];
    }

    /// <summary>
    /// A null index fails both comparisons and yields null. Each call splits the whole text again.
    /// </summary>
    public static int? ValidIndex(string text, int? index) => index >= 0 && index < Split(text).Count ? index : null;
    public static int Offset(string text, int? index) => ValidIndex(text, index) is int value ? Split(text)[value].Start : 0;

    public static ReadingSentence? At(string text, int offset) => At(Split(text), offset);

    internal static ReadingSentence? At(IReadOnlyList<ReadingSentence> sentences, int offset)
    {
        // The binary search relies on sentences ordered by Start and not overlapping, as Split
        // builds them. An offset inside a dropped whitespace range, or past the end, yields null.
        int low = 0, high = sentences.Count - 1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2; var sentence = sentences[middle];
            if (offset < sentence.Start) high = middle - 1;
            else if (offset >= sentence.Start + sentence.Length) low = middle + 1;
            else return sentence;
        }
        return null;
    }
}
