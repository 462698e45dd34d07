/*
 * Chooses how much text to send for the first render: enough whole sentences to start playing
 * quickly, with the rest kept for later. Sentence boundaries skip decimal points, listed
 * abbreviations, single letters and runs of capital initials. PlaybackDelivery runs actions
 * through a supplied queue, tagging each with a revision number that Invalidate increments so
 * older work is dropped.
 */
namespace LanriRix.Maui;

internal static class PiperStartupText
{
    const int MinimumSentences = 2;
    const int MaximumSentences = 8;
    const int TargetWords = 15;

    /// <summary>Seconds of concatenated audio the first chunk must contain. It exceeds
    /// empirical render time so the sink cannot starve while the next chunk is made.</summary>
    internal const double RecoveryAudioSeconds = 6.0;

    internal static (string Now, string Remaining) SplitForPlayback(string text,
        bool initial, double bufferedPlaybackSeconds)
    {
        // With 7.5 seconds already buffered outside the first call, the whole text is rendered in
        // one piece; with 4 seconds, NaN or on the first call, it is split.
        if (!initial && double.IsFinite(bufferedPlaybackSeconds)
            && bufferedPlaybackSeconds >= RecoveryAudioSeconds)
            return (text, string.Empty);
        return SplitForStartup(text);
    }

    internal static (string Now, string Remaining) SplitForStartup(string text)
    {
        int sentences = 0;
        foreach (var end in SentenceEnds(text))
        {
            // The end of the text is the last value yielded, so reaching it leaves the text
            // unsplit.
            if (end == text.Length) break;
            sentences++;
            if (sentences < MinimumSentences) continue;
            // The first sentence is never cut off alone; from the second on, the prefix is cut
            // once it has at least 15 counted words or reaches 8 sentences.
            if (sentences >= MaximumSentences
                || ReadingWordCount.Count(text[..end]) >= TargetWords)
                return (text[..end], text[end..]);
        }
        return (text, string.Empty);
    }

    private static readonly HashSet<string> Abbreviations =
        new(StringComparer.OrdinalIgnoreCase)
        { "dott", "dr", "sig", "sigg", "sig.ra", "sig.na", "prof", "prof.ssa",
          "ing", "avv", "mr", "mrs", "ms", "st" };

    internal static IEnumerable<int> SentenceEnds(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('.' or '!' or '?' or '…')) continue;
            // Keeps decimal numbers such as 3.5 in one sentence.
            if (text[i] == '.' && i > 0 && i + 1 < text.Length
                && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])) continue;
            if (text[i] == '.' && IsAbbreviation(text, i)) continue;
            var end = i + 1;
            while (end < text.Length && text[end] is '.' or '!' or '?' or '…'
                or '”' or '"' or '’' or '\'' or ')' or ']' or '»') end++;
            // A terminator followed directly by a letter or digit, as in "file.txt", is not a
            // boundary.
            if (end < text.Length && !char.IsWhiteSpace(text[end])) continue;
            while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
            // Whitespace that runs to the end is not a boundary inside the text; the end is
            // yielded after the loop.
            if (end == text.Length) break;
            yield return end;
            // Scanning resumes at the start of the next sentence.
            i = end - 1;
        }
        // Empty text yields nothing, so SplitForStartup returns it whole.
        if (text.Length > 0) yield return text.Length;
    }

    static bool IsAbbreviation(string text, int period)
    {
        var start = period;
        // Dots are included in the walk back, so "Sig.ra." gives the token "Sig.ra", which matches
        // the list.
        while (start > 0 && (char.IsLetter(text[start - 1]) || text[start - 1] == '.'))
            start--;
        var token = text[start..period];
        // Initials like "U.S" (capital, dot, capital) count only if the next word starts
        // lowercase; "U.S. Then" still ends a sentence.
        if (token.Length is >= 3 and <= 15 && token.Length % 2 == 1)
        {
            var initials = true;
            for (var index = 0; index < token.Length; index++)
            {
                var breaksPattern = index % 2 == 0 ? token[index] is < 'A' or > 'Z'
                    : token[index] != '.';
                if (breaksPattern) { initials = false; break; }
            }
            var next = period + 1;
            while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
            if (initials && next < text.Length && char.IsLower(text[next])) return true;
        }
        return Abbreviations.Contains(token)
            || (token.Length == 1 && char.IsLetter(token[0]));
    }
}

/// <summary>Single dispatch queue for playback state and timers. Delayed actions
/// carry a generation snapshot, so cancellable work is inert after teardown.</summary>
public sealed class PlaybackDelivery
{
    private Action<Action> enqueue;
    private long revision;

    public PlaybackDelivery(Action<Action> enqueue) => this.enqueue = enqueue;

    /// <summary>Invalidates already-dispatched and still-sleeping delayed work
    /// without discarding ordinary queued playback state.</summary>
    public void Invalidate() => Interlocked.Increment(ref revision);

    public async Task PostDelayed(Action action, TimeSpan delay)
    {
        // The revision is read before the delay, so Invalidate during the sleep cancels the
        // action.
        var expected = Volatile.Read(in revision);
        try
        {
            await Task.Delay(delay).ConfigureAwait(false);
            if (expected != Volatile.Read(in revision)) return;
            enqueue(() =>
            {
                // A second check catches Invalidate between enqueueing and running.
                if (expected != Volatile.Read(in revision)) return;
                try { action(); }
                catch (Exception ex) { PlaybackLog.WriteException("reader.highlight.delay.failed", ex, operation: nameof(PostDelayed)); }
            });
        }
        catch (Exception ex)
        {
            // An exception from the delay or from enqueue is logged and not passed on through the
            // returned task.
            PlaybackLog.WriteException("reader.highlight.delay.failed", ex, operation: nameof(PostDelayed));
        }
    }

    public void Post(Action action)
    {
        var expected = Volatile.Read(in revision);
        enqueue(() =>
        {
            // Post checks the revision only when the action runs and lets exceptions from the
            // action propagate.
            if (expected == Volatile.Read(in revision)) action();
        });
    }
}
