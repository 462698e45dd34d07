/*
 * Speaks a text selection as its own session: Start cuts the range into per-paragraph parts and
 * Begin tags them with a fresh negative session id. Speech callbacks return through EndWhenReady
 * and Finish. A local voice gets its parts appended to one PCM stream, while other voices speak
 * part by part with optional pauses. Invalidate ends the session, so late callbacks are swallowed.
 */
namespace LanriRix.Maui;

/// <summary>Plays only the selected portion of the already visible text, without changing the saved reading position.</summary>
internal sealed class ReaderSelectionPlayback
{
    /// <summary>
    /// Tracks PCM segment progress for local voices; its segment indexes are part indexes, not
    /// paragraph numbers.
    /// </summary>
    readonly PcmPlaybackProgress pcm = new();
    readonly List<(int Paragraph, string Text)> parts = [];
    readonly IReaderPlayback speech;
    readonly Action<Action> dispatch;
    CancellationTokenSource? pause;
    /// <summary>
    /// Decremented on each Begin, giving -1, -2 and so on, so ids stay negative for Owns and differ
    /// per run.
    /// </summary>
    long session;
    long? active;
    int current;
    bool endSent;
    string language = "";
    string voice = "";
    float rate;
    double paragraphPause;

    public ReaderSelectionPlayback(IReaderPlayback speech, Action<Action> dispatch) { this.speech = speech; this.dispatch = dispatch; }
    internal bool IsActive => active != null;
    internal static bool CanStart(ReaderPageLayout layout, bool selectionMode, BookTextAnchor? selection, ReaderPlaybackState state) =>
        layout.ControlsPlacement == ReaderControlsPlacement.Top && selectionMode && selection is { Length: > 0 } && !string.IsNullOrWhiteSpace(selection.Quote)
        && state is ReaderPlaybackState.Stopped or ReaderPlaybackState.Paused;
    internal static bool Owns(PlaybackToken token) => token.SessionId < 0;

    internal void Start(BookTextAnchor selection, Func<int, string> paragraphText, string language, float rate, string voice, double paragraphPause)
    {
        Invalidate();
        var end = selection.EndParagraph ?? selection.Paragraph;
        for (var paragraph = selection.Paragraph; paragraph <= end; paragraph++)
        {
            var source = paragraphText(paragraph);
            var start = paragraph == selection.Paragraph ? selection.Offset : 0;
            // For one paragraph at Offset 5, Length 10 and no EndOffset, this gives source[5..15].
            // Across paragraphs, the first is cut from Offset, middle ones are whole, and the last
            // ends at EndOffset.
            var finish = paragraph == end ? selection.EndOffset ?? selection.Offset + selection.Length : source.Length;
            var text = source[start..finish];
            if (!string.IsNullOrWhiteSpace(text)) parts.Add((paragraph, text));
        }
        if (parts.Count == 0) return;
        Begin(language, rate, voice, paragraphPause);
    }

    internal bool TryApplySettings(string language, float rate, string voice, double paragraphPause)
    {
        if (!IsActive) return false;
        // A change of paragraph pause alone does not restart speech; the remaining parts take it.
        if (this.language == language && this.rate == rate && this.voice == voice) { this.paragraphPause = paragraphPause; return true; }
        // Invalidate clears parts, so they are copied first. Begin then restarts from the first
        // part under a new session id, which leaves callbacks from the old one ignored.
        var remaining = parts.ToArray();
        Invalidate();
        speech.Stop();
        parts.AddRange(remaining);
        Begin(language, rate, voice, paragraphPause);
        return true;
    }

    void Begin(string language, float rate, string voice, double paragraphPause)
    {
        this.language = language; this.rate = rate; this.voice = voice; this.paragraphPause = paragraphPause;
        active = --session; current = 0;
        if (ReaderPolicy.IsLocalVoice(voice)) pcm.Begin(new PlaybackToken(active.Value, 0), parts.Count);
        SpeakCurrent();
    }

    /// <summary>
    /// Tokens carry the paragraph number, which EndWhenReady maps back to a part index.
    /// </summary>
    PlaybackToken CurrentToken => new(active!.Value, parts[current].Paragraph);
    void SpeakCurrent() => speech.Speak(parts[current].Text, CurrentToken, language, rate, voice);

    internal bool EndWhenReady(PlaybackToken token)
    {
        // False means the token belongs to other playback; true means it was handled here, even if
        // stale.
        if (!Owns(token)) return false;
        if (active != token.SessionId) return true;
        var part = parts.FindIndex(part => part.Paragraph == token.ParagraphIndex);
        var segment = new PlaybackToken(token.SessionId, part);
        // When the next segment is due, its part is appended to the PCM stream with the pause
        // computed for that part.
        if (pcm.SegmentReady(segment, out var nextSegment))
        {
            var nextPart = nextSegment.ParagraphIndex;
            speech.AppendPiper(parts[nextPart].Text, new PlaybackToken(token.SessionId, parts[nextPart].Paragraph), rate, voice, PauseBefore(nextPart));
        }
        else if (pcm.IsActive(segment) && part == parts.Count - 1 && !endSent)
        {
            // Once the last part's segment is active and nothing follows, the PCM session is
            // closed a single time.
            endSent = true;
            speech.EndPcmSession(token);
        }
        return true;
    }

    internal bool Finish(PlaybackToken token)
    {
        if (!Owns(token)) return false;
        if (active != token.SessionId) return true;
        // Outside PCM, only the callback for the part being spoken advances playback.
        if (!ReaderPolicy.IsLocalVoice(voice) && token != CurrentToken) return true;
        if (!ReaderPolicy.IsLocalVoice(voice) && current + 1 < parts.Count)
        {
            current++;
            var seconds = PauseBefore(current);
            if (seconds <= 0) { SpeakCurrent(); return true; }
            pause = new();
            _ = ContinueAfterPauseAsync(CurrentToken, seconds, pause.Token);
        }
        else { Invalidate(); speech.Stop(); }
        return true;
    }

    double PauseBefore(int index)
    {
        // No pause next to a scene separator; part 0 checks only itself.
        if ((index > 0 && SpeechText.IsSceneSeparator(parts[index - 1].Text)) || SpeechText.IsSceneSeparator(parts[index].Text))
            return 0;
        return paragraphPause;
    }

    async Task ContinueAfterPauseAsync(PlaybackToken token, double seconds, CancellationToken cancellation)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), cancellation); }
        catch (OperationCanceledException) { return; }
        // Runs through dispatch and rechecks state, since a settings change or Invalidate may have
        // happened during the delay.
        dispatch(() => { if (!cancellation.IsCancellationRequested && active == token.SessionId && CurrentToken == token) { pause?.Dispose(); pause = null; SpeakCurrent(); } });
    }

    internal void Invalidate()
    {
        active = null; pcm.Invalidate(); parts.Clear(); endSent = false;
        pause?.Cancel(); pause?.Dispose(); pause = null;
    }
}
