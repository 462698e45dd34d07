/*
 * Records how text was rewritten for speech as protected-span edits, and maps ranges of the spoken
 * text back to the original. Then chains stages by linking the later one to the earlier, so
 * OriginalRange maps through its own edits and then through each preceding stage. Edits are walked
 * in order with a running length difference, which assumes they are sorted and do not overlap.
 */
using System;

namespace Espeak.PocketTts;

/// <summary>One protected span mapped by a spoken-text substitution.</summary>
public readonly record struct SpeechTextEdit(int OriginalStart, int OriginalLength, int SpokenStart, int SpokenLength);

/// <summary>One pipeline over original or already normalized text, including a character map for protected URLs.</summary>
public sealed record PreparedSpeechText
{
    public string Original { get; }
    public string Spoken { get; }
    public SpeechTextEdit[] Edits { get; }

    /// <summary>
    /// This is the earlier stage whose Spoken text is this stage's input, or null for the first
    /// stage.
    /// </summary>
    private readonly PreparedSpeechText? preceding;
    /// <summary>
    /// This is the length of this stage's input, used to clamp mapped offsets.
    /// </summary>
    private readonly int stageOriginalLength;

    public PreparedSpeechText(string original, string spoken, SpeechTextEdit[] edits) : this(original, spoken, edits, null) { }

    private PreparedSpeechText(string original, string spoken, SpeechTextEdit[] edits, PreparedSpeechText? preceding)
    {
        Original = original;
        Spoken = spoken;
        Edits = edits;
        this.preceding = preceding;
        stageOriginalLength = preceding?.Spoken.Length ?? original.Length;
    }

    /// <summary>
    /// A stage with no edits is left out of the chain instead of being linked.
    /// </summary>
    internal PreparedSpeechText Then(PreparedSpeechText next) => Edits.Length == 0 ? next : next.Edits.Length == 0 ? this : new(Original, next.Spoken, next.Edits, this);

    public (int Start, int Length) OriginalRange(int start, int length)
    {
        start = Math.Clamp(start, 0, Spoken.Length);
        // Long arithmetic keeps start + length from overflowing int.
        var end = (int)Math.Clamp((long)start + Math.Max(0, length), start, Spoken.Length);
        var begin = Boundary(start, end: false);
        // A start inside an edit maps to that edit's original start, and an end inside it maps to
        // the original end, so a partial hit widens to the whole protected span.
        var terminal = length <= 0 ? begin : Boundary(end, end: true);
        var local = (begin, Length: Math.Max(0, terminal - begin));
        return preceding?.OriginalRange(local.begin, local.Length) ?? local;
    }

    internal int SpokenBoundary(int offset)
    {
        int delta = 0;
        foreach (var edit in Edits)
        {
            // An offset strictly inside an edit's original span maps to the spoken start, and any
            // other offset is shifted by the running delta. For example, with edit (10,5,10,8),
            // offset 20 maps to 23.
            if (offset < edit.OriginalStart + edit.OriginalLength)
                return offset > edit.OriginalStart ? edit.SpokenStart : offset + delta;
            delta += edit.SpokenLength - edit.OriginalLength;
        }
        return offset + delta;
    }

    private int Boundary(int offset, bool end)
    {
        int delta = 0;
        foreach (var edit in Edits)
        {
            if (offset < edit.SpokenStart) break;
            if (offset < edit.SpokenStart + edit.SpokenLength)
                return !end || offset <= edit.SpokenStart ? edit.OriginalStart : edit.OriginalStart + edit.OriginalLength;
            delta += edit.SpokenLength - edit.OriginalLength;
        }
        // Past the last edit reached, the offset moves back by the net growth, so with edit
        // (10,5,10,8), spoken offset 25 maps to 22.
        return Math.Clamp(offset - delta, 0, stageOriginalLength);
    }
}
