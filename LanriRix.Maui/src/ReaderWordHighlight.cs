using LanriRix.Maui;

namespace Leggio.Core;

/// <summary>
/// The range of a paragraph to highlight while it is spoken. System and Pocket voices time single
/// words, so their word is highlighted; the other local voices report where each sentence starts,
/// so the whole sentence is.
/// </summary>
internal static class ReaderWordHighlight
{
    internal static (int Location, int Length) Range(string voice, int paragraphLength, int offset, int length,
        ReadingSentence sentence) =>
        Clamp(TimesWords(voice) ? (offset, length) : (sentence.Start, sentence.Length), paragraphLength);

    /// <summary>
    /// Before the first word of a sentence is heard, word-timed voices highlight nothing at its
    /// start; the others highlight the sentence.
    /// </summary>
    internal static (int Location, int Length) InitialRange(string voice, ReadingSentence sentence) =>
        TimesWords(voice) ? (sentence.Start, 0) : (sentence.Start, sentence.Length);

    static bool TimesWords(string voice) =>
        !ReaderPolicy.IsLocalVoice(voice) || voice.StartsWith("pocket:", StringComparison.Ordinal);

    static (int Location, int Length) Clamp((int Location, int Length) range, int paragraphLength)
    {
        int start = Math.Clamp(range.Location, 0, paragraphLength);
        return (start, Math.Clamp(range.Length, 0, paragraphLength - start));
    }
}
