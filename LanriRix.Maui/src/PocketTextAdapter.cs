using Espeak.PocketTts;

namespace LanriRix.Maui.PocketTts.Adapter;

/// <summary>
/// Connects the app's speech text to the Pocket frontend: the app's own unit and alias rewrite is
/// the frontend's approved rewrite, flattened to one edit map over the text it is given.
/// </summary>
internal static class PocketTextAdapter
{
    /// <summary>Prepares engine text for Pocket; languages Pocket does not handle only get the approved rewrite.</summary>
    internal static PreparedSpeechText Prepare(PreparedSpeechText text, string language) =>
        PocketFrontend.Prepare(text, language, Approved);

    /// <summary>Web address ranges Pocket keeps whole; empty for languages Pocket does not handle.</summary>
    internal static List<(int Start, int End)> FindAddresses(string text, string language) =>
        PocketFrontend.FindAddresses(text, language);

    /// <summary>
    /// Units, then aliases, as for the other engines, with the Pocket options: web addresses are
    /// protected, compact codes such as "12V" are kept, and currencies inside amounts are left to
    /// eSpeak's currency speaker. The frontend merges stages by their edits over the text it
    /// passes, so the two stages are composed into one stage over that text.
    /// </summary>
    static PreparedSpeechText Approved(PreparedSpeechText text, string language)
    {
        var units = SpeechUnits.Apply(text, language, FindAddresses(text.Spoken, language), preserveCompactCodes: true);
        var aliases = SpeechAliases.Apply(units, language, preserveCurrency: true);
        // With at most one stage changing the text, its edits are already over the given text.
        if (ReferenceEquals(aliases, units) || ReferenceEquals(units, text))
            return aliases;
        return text.Then(new PreparedSpeechText(text.Spoken, aliases.Spoken, Compose(units.Edits, aliases.Edits)));
    }

    /// <summary>
    /// Composes two consecutive edit maps into one. Both are read as spans of the middle text (the
    /// first stage's spoken spans and the second stage's original spans); overlapping spans merge
    /// into one edit, so no edit of either stage is split. An empty span touching another merges
    /// with it, since its order against the other edit would be ambiguous.
    /// </summary>
    static SpeechTextEdit[] Compose(SpeechTextEdit[] first, SpeechTextEdit[] second)
    {
        var spans = new List<(int Start, int End, int FirstGrowth, int SecondGrowth)>(first.Length + second.Length);
        foreach (var edit in first)
            spans.Add((edit.SpokenStart, edit.SpokenStart + edit.SpokenLength, edit.SpokenLength - edit.OriginalLength, 0));
        foreach (var edit in second)
            spans.Add((edit.OriginalStart, edit.OriginalStart + edit.OriginalLength, 0, edit.SpokenLength - edit.OriginalLength));
        // Sorted by start, then end, so an empty span comes before a span starting at the same place.
        spans.Sort((left, right) => left.Start != right.Start ? left.Start.CompareTo(right.Start) : left.End.CompareTo(right.End));
        var composed = new List<SpeechTextEdit>(spans.Count);
        // The growth of all earlier merged edits: the first stage's moves middle offsets away
        // from the original text, the second stage's moves them towards the final text.
        int firstShift = 0, secondShift = 0;
        for (var index = 0; index < spans.Count;)
        {
            var (start, end, firstGrowth, secondGrowth) = spans[index++];
            while (index < spans.Count && (spans[index].Start < end ||
                   spans[index].Start == end && (spans[index].End == end || start == end)))
            {
                end = Math.Max(end, spans[index].End);
                firstGrowth += spans[index].FirstGrowth;
                secondGrowth += spans[index].SecondGrowth;
                index++;
            }
            composed.Add(new SpeechTextEdit(start - firstShift, end - start - firstGrowth, start + secondShift, end - start + secondGrowth));
            firstShift += firstGrowth;
            secondShift += secondGrowth;
        }
        return [.. composed];
    }
}
