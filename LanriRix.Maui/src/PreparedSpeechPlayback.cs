/*
 * Wraps another IReaderPlayback so that speech text is prepared on a background pump before the
 * inner player receives its spoken form. Requests go into a bounded linked-list queue guarded by
 * one lock. ProcessPreparationsAsync drains them one at a time and hands each result back through
 * the dispatch callback, which the public constructor binds to the creating thread's
 * SynchronizationContext. A generation counter, raised by Speak, Stop, failure, a full queue,
 * disposal and pausing a local voice, makes every queued or in-flight request stale so its result
 * is dropped. Prepared texts are kept per token so that word ranges from the inner player map back
 * into the original text, and blank or scene-separator paragraphs on non-local voices play here as
 * timed silence.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanriRix.Maui;

/// <summary>
/// Makes TTS text preparation asynchronous while preserving the already-prepared text's word map.
/// </summary>
public sealed class PreparedSpeechPlayback : IReaderPlayback, IPlaybackAudioSession
{
    readonly IReaderPlayback inner;
    readonly Func<string, string> voiceLanguage;
    readonly Action<Action> dispatch;
    readonly Func<string, string, Espeak.PocketTts.PreparedSpeechText>? prepareText;
    readonly Action? beforeVoiceUse;
    /// <summary>
    /// OnWord looks up each token here to map offsets back to the original text; entries are
    /// removed on finish, on consumption, when silence ends, and on stop or failure.
    /// </summary>
    readonly Dictionary<PlaybackToken, Espeak.PocketTts.PreparedSpeechText> texts = new();
    readonly object gate = new();
    /// <summary>
    /// Enqueue caps this queue at 8 waiting requests; the one the pump is working on has already
    /// been removed.
    /// </summary>
    readonly LinkedList<Preparation> preparations = new();
    /// <summary>
    /// Replaced only when the pump goes from idle to running, so PreparationIdle returns the task
    /// of the latest pump run.
    /// </summary>
    Task preparationPump = Task.CompletedTask;
    bool pumping;
    bool disposed;
    /// <summary>
    /// Each request copies this value when it is created; a mismatch at enqueue, after preparation
    /// or at delivery discards the request.
    /// </summary>
    long generation;
    /// <summary>
    /// preparingSpeech is the Speak request not yet delivered, and while it is set State reports
    /// Preparing or Paused; activePreparation is the request the pump holds after dequeuing it,
    /// kept so SetPiperRate can still reach it.
    /// </summary>
    Preparation? preparingSpeech, activePreparation;
    string language = "it-IT";
    /// <summary>
    /// Set by Speak from the "pocket:" voice prefix; it switches how OnWord, OnFinished and
    /// OnConsumed retire prepared texts.
    /// </summary>
    bool pocket;
    /// <summary>
    /// In pocket mode, the latest token whose words were reported; words from earlier paragraphs of
    /// the same session, or from other sessions, are ignored after it.
    /// </summary>
    PlaybackToken? presentedText;
    /// <summary>
    /// A timed empty paragraph that plays in place of the inner player; while set, it overrides
    /// inner.State and inner pause and resume.
    /// </summary>
    SilentParagraph? silence;

    internal Func<PlaybackToken, ErrorContext.Snapshot>? DiagnosticContext { get; set; }

    enum PreparationKind { Speak, Current, Prefetch, Append, End }
    /// <summary>
    /// Rate and Paused change after creation under the gate, and Result is filled in on the
    /// dispatcher when preparation succeeds.
    /// </summary>
    sealed class Preparation(PreparationKind kind, string text, PlaybackToken token, string language,
        float rate, string voice, double pause, long generation)
    {
        internal readonly PreparationKind Kind = kind;
        internal readonly string Text = text, Language = language, Voice = voice;
        internal readonly PlaybackToken Token = token;
        internal readonly double Pause = pause;
        internal readonly long Generation = generation;
        internal float Rate = rate;
        internal bool Paused;
        internal Espeak.PocketTts.PreparedSpeechText? Result;
        internal ErrorContext.Snapshot Diagnostic;
    }
    internal PreparedSpeechPlayback(IReaderPlayback inner, Func<string, string> voiceLanguage, Action<Action> dispatch,
        Func<string, string, Espeak.PocketTts.PreparedSpeechText>? prepareText = null,
        Action? beforeVoiceUse = null)
    {
        this.inner = inner;
        this.voiceLanguage = voiceLanguage;
        this.dispatch = dispatch;
        this.prepareText = prepareText;
        this.beforeVoiceUse = beforeVoiceUse;
        inner.Word += OnWord;
        inner.Finished += OnFinished;
        inner.PcmSegmentConsumed += OnConsumed;
        inner.Started += OnStarted;
        inner.StateChanged += OnStateChanged;
        inner.Failed += OnFailed;
    }

    /// <summary>Creates a preparation pipeline from the UI thread, preserving its exact completion context.</summary>
    public PreparedSpeechPlayback(IReaderPlayback inner, Func<string, string> voiceLanguage) :
        this(inner, voiceLanguage, CaptureDispatcher())
    { }

    /// <summary>
    /// Throws when no SynchronizationContext is current; otherwise each delivery is posted to the
    /// captured context, so deliveries run on the creating thread.
    /// </summary>
    static Action<Action> CaptureDispatcher()
    {
        var captured = SynchronizationContext.Current ??
            throw new InvalidOperationException("Create speech preparation on the UI thread.");
        return action => captured.Post(_ => action(), null);
    }

    internal Task PreparationIdle { get { lock (gate) return preparationPump; } }

    public event Action<PlaybackToken>? Started;
    public event Action<PlaybackToken>? PcmSegmentReady { add => inner.PcmSegmentReady += value; remove => inner.PcmSegmentReady -= value; }
    public event Action<PlaybackToken, TimeSpan>? PcmSegmentConsumed;
    public event Action<PlaybackToken, int, int>? Word;
    public event Action<PlaybackToken>? Finished;
    public event Action<string>? Failed;
    public event Action<ReaderPlaybackState>? StateChanged;
    public ReaderPlaybackState State
    {
        get
        {
            // The field is read once into a local so the null check and the Paused read refer to
            // the same request.
            var request = preparingSpeech;
            return request == null ? silence?.State ?? inner.State :
                request.Paused ? ReaderPlaybackState.Paused : ReaderPlaybackState.Preparing;
        }
    }
    public bool IsSpeaking => State is ReaderPlaybackState.Preparing or ReaderPlaybackState.Playing or ReaderPlaybackState.Paused;
    public bool IsPaused => State == ReaderPlaybackState.Paused;
    public bool IsPlaying => State == ReaderPlaybackState.Playing;
    public bool HasPlayer { get { var speech = preparingSpeech; return speech == null ? silence != null || inner.HasPlayer : !ReaderPolicy.IsLocalVoice(speech.Voice); } }

    public void SetPresentationActive(bool active) => inner.SetPresentationActive(active);
    public Task ReleaseAudioSessionAsync() => inner is IPlaybackAudioSession session ?
        session.ReleaseAudioSessionAsync() : Task.CompletedTask;

    /// <summary>
    /// The inner player is stopped and any silence is cancelled before the new request exists, so
    /// no earlier audio or timer raises events for the new text. The stored language is only a
    /// fallback for voices that voiceLanguage maps to null.
    /// </summary>
    public void Speak(string text, PlaybackToken token, string language, float rate, string voice = "")
    {
        beforeVoiceUse?.Invoke();
        InvalidatePreparations();
        CancelSilence();
        inner.Stop();
        this.language = language;
        // Created after InvalidatePreparations, so the request carries the new generation and
        // survives the checks in Enqueue and the pump.
        var request = NewPreparation(PreparationKind.Speak, text, token, rate, voice);
        lock (gate)
        {
            if (disposed) return;
            texts.Clear();
            presentedText = null;
            pocket = voice.StartsWith("pocket:", StringComparison.Ordinal);
            preparingSpeech = request;
        }
        StateChanged?.Invoke(ReaderPlaybackState.Preparing);
        Enqueue(request);
    }

    Preparation NewPreparation(PreparationKind kind, string text, PlaybackToken token, float rate, string voice,
        double pause = 0)
    {
        // voiceLanguage is called once here and once more for the diagnostic; the last language
        // passed to Speak is used when it returns null.
        var request = new Preparation(kind, text, token, voiceLanguage(voice) ?? language, rate, voice, pause, generation);
        request.Diagnostic = ErrorContext.Add(DiagnosticContext?.Invoke(token) ?? ErrorContext.Create(),
            ("phase", "speech.prepare"), ("requestKind", kind.ToString()),
            ("session", token.SessionId.ToString()), ("paragraph", token.ParagraphIndex.ToString()),
            ("voice", voice),
            ("language", voiceLanguage(voice) ?? language),
            ("engine", ReaderPolicy.EngineId(voice)));
        return request;
    }

    /// <summary>
    /// Called under the gate, either from the pump's delivery or from Resume when a result arrived
    /// while paused.
    /// </summary>
    void DeliverSpeech(Preparation request)
    {
        var prepared = request.Result!;
        preparingSpeech = null;
        texts[request.Token] = prepared;
        // Only non-local voices take this path; local voices pass blank or separator text straight
        // to the inner player.
        if ((SpeechText.IsSceneSeparator(prepared.Spoken) || string.IsNullOrWhiteSpace(prepared.Spoken))
            && !ReaderPolicy.IsLocalVoice(request.Voice))
        {
            // Pocket derives silence from voiced PCM; every separator form needs a timed empty paragraph.
            inner.Stop();
            // A scene separator gets 1 second of silence and blank text gets 1 millisecond (see
            // SilentParagraph), after which ContinueSilence raises Finished as if the inner player
            // had finished the paragraph.
            var silentParagraph = new SilentParagraph(request.Token, SpeechText.IsSceneSeparator(prepared.Spoken))
                { StartedAt = Stopwatch.GetTimestamp() };
            silence = silentParagraph;
            StateChanged?.Invoke(ReaderPlaybackState.Playing);
            Started?.Invoke(request.Token);
            ContinueSilence(silentParagraph);
            return;
        }
        inner.Speak(prepared.Spoken, request.Token, request.Language, request.Rate, request.Voice);
    }

    public void PreparePiper(string text, PlaybackToken token, float rate, string voice)
    {
        beforeVoiceUse?.Invoke();
        Enqueue(NewPreparation(PreparationKind.Current, text, token, rate, voice));
    }
    /// <summary>
    /// Unlike PreparePiper, Prefetch and AppendPiper do not invoke beforeVoiceUse.
    /// </summary>
    public void Prefetch(string text, PlaybackToken token, float rate, string voice) => Enqueue(NewPreparation(PreparationKind.Prefetch, text, token, rate, voice));
    public void AppendPiper(string text, PlaybackToken token, float rate, string voice, double pauseSeconds) =>
        Enqueue(NewPreparation(PreparationKind.Append, text, token, rate, voice, pauseSeconds));

    /// <summary>
    /// Requests from an older generation are dropped without any event. A new Current or Prefetch
    /// request replaces any queued request of the same kind, so for example a queue of [Append,
    /// Prefetch p5] becomes [Append, Prefetch p6].
    /// </summary>
    void Enqueue(Preparation request)
    {
        lock (gate)
        {
            if (disposed || request.Generation != generation) return;
            if (request.Kind is PreparationKind.Current or PreparationKind.Prefetch)
                for (var node = preparations.First; node != null;)
                {
                    var next = node.Next;
                    if (node.Value.Kind == request.Kind)
                        preparations.Remove(node);
                    node = next;
                }
            // With 8 requests already waiting, a ninth fails the whole pipeline: the queue is
            // cleared, the generation advances, the inner player stops and Failed is raised.
            if (preparations.Count >= 8)
            {
                PlaybackLog.Write("speech.prepare.queue.full", generation, request.Token.ParagraphIndex, "QueueCapacityExceeded", "count=" + preparations.Count +
                    ";kind=" + request.Kind + ";message=" + UiText.SpeechFailed);
                InvalidatePreparations();
                inner.Stop();
                Failed?.Invoke(UiText.SpeechFailed);
                return;
            }
            preparations.AddLast(request);
            // Only one pump runs at a time; a running pump picks up the new request on its next
            // loop.
            if (pumping) return;
            pumping = true;
            preparationPump = Task.Run(ProcessPreparationsAsync);
        }
    }

    async Task ProcessPreparationsAsync()
    {
        while (true)
        {
            Preparation request;
            lock (gate)
            {
                var first = preparations.First;
                // pumping is cleared under the same lock that Enqueue uses, so a request added
                // after this point starts a new pump instead of waiting in the queue with no pump
                // to take it.
                if (first == null) { pumping = false; break; }
                request = first.Value;
                preparations.RemoveFirst();
                activePreparation = request;
            }
            using var prepareContext = ErrorContext.Enter(request.Diagnostic);
            Espeak.PocketTts.PreparedSpeechText? prepared = null;
            Exception? failure = null;
            try
            {
                // End requests carry no text; they go through the queue only so that EndPcmSession
                // reaches the inner player after the appends queued before it.
                if (request.Kind != PreparationKind.End)
                {
                    var engine = ReaderPolicy.EngineId(request.Voice);
                    // The injected prepareText is used when present; SpeechText.PrepareBase is the
                    // fallback.
                    var basePrepared = prepareText?.Invoke(request.Text, request.Language) ??
                        SpeechText.PrepareBase(request.Text, request.Language, engine);
                    using (ErrorContext.Enter(request.Diagnostic))
                        prepared = SpeechText.PrepareEngine(basePrepared, request.Language, engine);
                }
            }
            catch (Exception ex)
            {
                PlaybackLog.WriteException("speech.prepare.failed", ex, request.Generation,
                    request.Token.ParagraphIndex, "kind=" + request.Kind + ";voice=" + request.Voice +
                    ";language=" + request.Language);
                // The exception is kept rather than rethrown so that the failure is reported on
                // the dispatcher, where FailPreparation runs.
                failure = ex;
            }
            // Stale results are dropped here so nothing is posted for them; activePreparation is
            // cleared only if it still refers to this request.
            lock (gate)
                if (disposed || request.Generation != generation)
                {
                    if (ReferenceEquals(activePreparation, request)) activePreparation = null;
                    continue;
                }
            // The pump awaits this before taking the next request, so deliveries reach the inner
            // player in queue order. RunContinuationsAsynchronously keeps the pump's continuation
            // off the dispatcher thread that completes it.
            var delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatch(() =>
                {
                    using var deliverContext = ErrorContext.Enter(failure == null
                        ? ErrorContext.Add(request.Diagnostic, ("phase", "speech.deliver"))
                        : ErrorContext.Capture(failure));
                    try
                    {
                        lock (gate)
                        {
                            // Checked again because Speak, Stop or a failure may have advanced the
                            // generation between the post and this callback.
                            if (disposed || request.Generation != generation) return;
                            if (failure != null)
                            {
                                FailPreparation();
                                return;
                            }
                            request.Result = prepared;
                            switch (request.Kind)
                            {
                                case PreparationKind.Speak:
                                    // A Speak result is delivered only if it is still the pending
                                    // speech and not paused; while paused, Result stays on the
                                    // request for Resume to deliver.
                                    if (ReferenceEquals(preparingSpeech, request) && !request.Paused) DeliverSpeech(request);
                                    break;
                                case PreparationKind.Current:
                                    inner.PreparePiper(prepared!.Spoken, request.Token, request.Rate, request.Voice);
                                    break;
                                case PreparationKind.Prefetch:
                                    inner.Prefetch(prepared!.Spoken, request.Token, request.Rate, request.Voice);
                                    break;
                                case PreparationKind.Append:
                                    // Appended paragraphs record their prepared text so OnWord can
                                    // map their word ranges.
                                    texts[request.Token] = prepared!;
                                    inner.AppendPiper(prepared!.Spoken, request.Token, request.Rate, request.Voice, request.Pause);
                                    break;
                                case PreparationKind.End:
                                    inner.EndPcmSession(request.Token);
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PlaybackLog.WriteException("speech.prepare.deliver.failed", ex, request.Generation,
                            request.Token.ParagraphIndex, "kind=" + request.Kind + ";voice=" + request.Voice +
                            ";language=" + request.Language);
                        // A failure during delivery is reported only while the wrapper is not
                        // disposed.
                        if (!disposed)
                        {
                            using var failContext = ErrorContext.Enter(ErrorContext.Capture(ex));
                            FailPreparation();
                        }
                    }
                    finally
                    {
                        delivered.TrySetResult();
                    }
                });
            await delivered.Task.ConfigureAwait(false);
            lock (gate)
                if (ReferenceEquals(activePreparation, request)) activePreparation = null;
        }
    }

    /// <summary>
    /// Clears only the queue and the pending speech; a request already being prepared is discarded
    /// later by the generation check.
    /// </summary>
    void InvalidatePreparations()
    {
        lock (gate)
        {
            generation++;
            preparations.Clear();
            preparingSpeech = null;
        }
    }
    void FailPreparation()
    {
        InvalidatePreparations();
        texts.Clear();
        CancelSilence();
        inner.Stop();
        Failed?.Invoke(UiText.SpeechFailed);
    }

    /// <summary>
    /// For example, with p3 presented in session S, a word for p5 of S removes the texts for p3 and
    /// p4 and makes p5 presented; a later word for p4 then finds no text and is ignored.
    /// </summary>
    void OnWord(PlaybackToken token, int start, int length)
    {
        Espeak.PocketTts.PreparedSpeechText? prepared;
        lock (gate)
        {
            texts.TryGetValue(token, out prepared);
            // Once audible playback reaches a later paragraph, earlier ones of the same session are discarded;
            // retaining them until finish-of-speech would grow with every enqueued paragraph.
            if (prepared != null && pocket && presentedText != token)
            {
                if (presentedText is { } current && (current.SessionId != token.SessionId ||
                    token.ParagraphIndex < current.ParagraphIndex)) return;
                foreach (var old in texts.Keys.Where(t => t.SessionId == token.SessionId &&
                    t.ParagraphIndex < token.ParagraphIndex).ToArray()) texts.Remove(old);
                presentedText = token;
            }
        }
        if (prepared == null) return;
        // Maps the offsets in the spoken text back to a range in the text the caller supplied.
        var (originalStart, originalLength) = prepared.OriginalRange(start, length);
        Word?.Invoke(token, originalStart, originalLength);
    }
    /// <summary>
    /// Outside pocket mode, only the finished token's text is removed.
    /// </summary>
    void OnFinished(PlaybackToken token)
    {
        lock (gate)
        {
            // One Pocket session may carry several paragraph tokens; its single finish covers all of
            // them. Required word ranges still map into the owning paragraph's original text.
            if (pocket && texts.ContainsKey(token)) texts.Clear();
            else texts.Remove(token);
        }
        Finished?.Invoke(token);
    }
    void OnConsumed(PlaybackToken token, TimeSpan duration)
    {
        // Outside pocket mode every consumed segment drops its text; in pocket mode only blank or
        // separator paragraphs do, because their words never arrive to retire them.
        lock (gate) if (!pocket || texts.TryGetValue(token, out var prepared) &&
            (string.IsNullOrWhiteSpace(prepared.Spoken) || SpeechText.IsSceneSeparator(prepared.Spoken))) texts.Remove(token);
        PcmSegmentConsumed?.Invoke(token, duration);
    }
    void OnStarted(PlaybackToken token) => Started?.Invoke(token);
    void OnStateChanged(ReaderPlaybackState _) => StateChanged?.Invoke(State);
    void OnFailed(string error) => Failed?.Invoke(error);

    sealed class SilentParagraph(PlaybackToken token, bool sceneSeparator)
    {
        internal readonly PlaybackToken Token = token;
        /// <summary>
        /// Decreases on each pause by the elapsed time, so a resume waits only for what is left.
        /// </summary>
        internal TimeSpan Remaining = sceneSeparator ? TimeSpan.FromSeconds(1) : TimeSpan.FromMilliseconds(1);
        internal long StartedAt;
        internal CancellationTokenSource Cancellation = new();
        internal ReaderPlaybackState State = ReaderPlaybackState.Playing;
    }

    /// <summary>
    /// Waits out the remaining time, then ends the paragraph with Idle and Finished. The state is
    /// rechecked after the delay because a pause, a cancel or a replacement may have happened
    /// meanwhile.
    /// </summary>
    async void ContinueSilence(SilentParagraph request)
    {
        CancellationToken cancellation;
        lock (gate)
        {
            if (!ReferenceEquals(silence, request) || request.State != ReaderPlaybackState.Playing) return;
            // Reset on every start so that Pause subtracts only the time since the latest resume.
            request.StartedAt = Stopwatch.GetTimestamp();
            cancellation = request.Cancellation.Token;
        }
        try { await Task.Delay(request.Remaining, cancellation); }
        catch (OperationCanceledException) { return; }
        lock (gate)
        {
            if (!ReferenceEquals(silence, request) || cancellation.IsCancellationRequested ||
                request.State != ReaderPlaybackState.Playing) return;
            silence = null;
            request.Cancellation.Dispose();
            texts.Remove(request.Token);
            StateChanged?.Invoke(ReaderPlaybackState.Idle);
            Finished?.Invoke(request.Token);
        }
    }

    /// <summary>
    /// Pauses whichever part is active: the pending preparation, then timed silence, and otherwise
    /// the inner player. It returns false when already paused.
    /// </summary>
    public bool Pause()
    {
        lock (gate)
        {
            var request = preparingSpeech;
            if (request != null)
            {
                if (request.Paused) return false;
                // Queued local-voice text becomes stale; other preparations may finish while paused.
                if (ReaderPolicy.IsLocalVoice(request.Voice))
                {
                    // For a local voice the queue and any result are thrown away, and Resume then
                    // refuses; other voices keep preparing and deliver on resume.
                    generation++; preparations.Clear();
                    request.Result = null;
                }
                request.Paused = true;
                StateChanged?.Invoke(State);
                return true;
            }
            var timed = silence;
            if (timed == null) return inner.Pause();
            if (timed.State != ReaderPlaybackState.Playing) return false;
            // For example, with 1 second remaining and 400 ms elapsed, 600 ms remain; the value is
            // clamped at zero.
            timed.Remaining = TimeSpan.FromTicks(Math.Max(0, (timed.Remaining -
                Stopwatch.GetElapsedTime(timed.StartedAt)).Ticks));
            timed.State = ReaderPlaybackState.Paused;
            timed.Cancellation.Cancel();
            StateChanged?.Invoke(timed.State);
            return true;
        }
    }

    /// <summary>
    /// Resumes in the same order as Pause. A paused local-voice preparation returns false because
    /// its work was discarded when it paused.
    /// </summary>
    public bool Resume()
    {
        lock (gate)
        {
            var request = preparingSpeech;
            if (request is { Paused: true })
            {
                if (ReaderPolicy.IsLocalVoice(request.Voice)) return false;
                request.Paused = false;
                // A result that arrived while paused is delivered now; otherwise delivery happens
                // when the pump finishes.
                if (request.Result != null) DeliverSpeech(request);
                else StateChanged?.Invoke(State);
                return true;
            }
            var timed = silence;
            if (timed == null) return inner.Resume();
            if (timed.State != ReaderPlaybackState.Paused) return false;
            // The old source was cancelled by Pause, so a new one is needed for the next delay.
            timed.Cancellation.Dispose();
            timed.Cancellation = new CancellationTokenSource();
            timed.State = ReaderPlaybackState.Playing;
            StateChanged?.Invoke(timed.State);
            ContinueSilence(timed);
            return true;
        }
    }

    /// <summary>
    /// Updates the pending speech, the request in progress and every queued request, so results
    /// delivered later use the new rate.
    /// </summary>
    public void SetPiperRate(float rate)
    {
        lock (gate)
        {
            if (preparingSpeech is { } speech) speech.Rate = rate;
            if (activePreparation is { } active) active.Rate = rate;
            foreach (var queued in preparations) queued.Rate = rate;
        }
        inner.SetPiperRate(rate);
    }

    /// <summary>
    /// Goes through the queue with the current generation, so it runs after earlier appends and is
    /// dropped if the generation changes.
    /// </summary>
    public void EndPcmSession(PlaybackToken token) =>
        Enqueue(new Preparation(PreparationKind.End, "", token, "", 0, "", 0, generation));

    /// <summary>
    /// Reports inner.State, not Idle, because the inner player is what remains after the silence is
    /// removed.
    /// </summary>
    void CancelSilence()
    {
        lock (gate)
        {
            if (silence is not { } request) return;
            silence = null;
            request.Cancellation.Cancel();
            request.Cancellation.Dispose();
            StateChanged?.Invoke(inner.State);
        }
    }
    /// <summary>
    /// Invalidates preparations before stopping the inner player, so no delivery still in flight
    /// can restart it.
    /// </summary>
    public void Stop() { InvalidatePreparations(); CancelSilence(); lock (gate) texts.Clear(); inner.Stop(); }
    public async Task UnloadPiperAsync()
    {
        InvalidatePreparations(); CancelSilence();
        lock (gate) texts.Clear();
        await inner.UnloadPiperAsync();
    }
    public void Dispose()
    {
        // The flag is set first, so enqueues and pending deliveries stop; the handlers are removed
        // before the inner player is disposed so its last events do not reach this wrapper.
        lock (gate) { if (disposed) return; disposed = true; }
        InvalidatePreparations(); CancelSilence(); lock (gate) texts.Clear();
        inner.Word -= OnWord;
        inner.Finished -= OnFinished;
        inner.PcmSegmentConsumed -= OnConsumed;
        inner.Started -= OnStarted;
        inner.StateChanged -= OnStateChanged;
        inner.Failed -= OnFailed;
        inner.Dispose();
    }
}
