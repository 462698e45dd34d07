/*
 * Routes read-aloud requests either to a wrapped system playback or, for local voices, to an
 * in-process synthesis runtime whose PCM samples stream into a player built on the first sample
 * callback. A generation counter, bumped by every Stop, ties each background task and dispatched
 * callback to one session: work whose captured value no longer matches returns quietly, so stale
 * samples, highlights and completion events are dropped. A one-slot semaphore serializes all
 * runtime use: loading, synthesis, warming and disposal. Speak opens a session, AppendPiper queues
 * later paragraphs onto the same player, and EndPcmSession lets it drain and raise Finished.
 */
using System.Diagnostics;
using Leggio.Documents;

namespace LanriRix.Maui;
internal sealed class PortableSpeechService : IReaderPlayback, IDisposable
{
  /// <summary>
  /// The player factory takes sample rate, playback rate, a started callback and a finished
  /// callback. generatingPcm is 1 while synthesis holds the native gate, and failureAfterDrain
  /// holds an error that is reported only after queued audio finishes.
  /// </summary>
  private readonly IReaderPlayback system; private readonly IPortableTtsRuntime runtime; private readonly Func<int, float, Action, Action, IPortablePcmPlayer> playerFactory; private readonly Func<string, VoiceAssets> resolve; private readonly Action<Action> dispatch; private readonly Func<TimeSpan>? adaptiveClock; private IPortablePcmPlayer? player; private int playerSampleRate; private PlaybackToken token; private long generation; private bool local, disposed; private float requestedRate; private PocketAdaptiveRate? pocketRate; private int generatingPcm; private string? failureAfterDrain;
  /// <summary>
  /// While an adaptive rate exists, pauses and durations follow its effective value divided by 2.5
  /// rather than the requested rate.
  /// </summary>
  private float PlaybackRequestRate { get { var adaptive = pocketRate; return adaptive == null ? requestedRate : adaptive.Effective / 2.5f; } }
  /// <summary>
  /// Logs only when SetActive reports that visibility actually changed.
  /// </summary>
  public void SetPresentationActive(bool active) { if (wordTimingActivity.SetActive(active)) PlaybackLog.WriteDeferred("pocket.word-timing.visibility", generation, -1, null, $"active={active}"); }
  private readonly SemaphoreSlim nativeGate = new(1); private readonly object playerOwnership = new();
  private readonly PcmPreparation preparation = new(); private readonly PcmSegmentGate segmentGate = new(); private long spokenGeneration = -1; private readonly PocketWordTimingActivity wordTimingActivity = new(); private Action? initialSentence;
  internal Task GenerationIdle { get; private set; } = Task.CompletedTask;
  internal PortableSpeechService(IReaderPlayback system, IPortableTtsRuntime runtime, Func<int, float, Action, Action, IPortablePcmPlayer> playerFactory, Func<string, VoiceAssets> resolve, Action<Action> dispatch, Func<TimeSpan>? adaptiveClock = null)
  {
    this.system = system; this.runtime = runtime; this.playerFactory = playerFactory; this.resolve = resolve; this.dispatch = dispatch; this.adaptiveClock = adaptiveClock;
    // System events are forwarded only outside local mode, so a system session cannot leak events
    // into a local one; StateChanged republishes the combined State.
    system.Started += value => { if (!local && !disposed) Started?.Invoke(value); };
    system.Word += (value, start, length) => { if (!local && !disposed) Word?.Invoke(value, start, length); };
    system.Finished += value => { if (!local && !disposed) Finished?.Invoke(value); };
    system.Failed += message => { if (!local && !disposed) Failed?.Invoke(message); };
    system.StateChanged += _ => { if (!local && !disposed) StateChanged?.Invoke(State); };
  }
  public event Action<PlaybackToken>? Started, PcmSegmentReady, Finished; public event Action<PlaybackToken, TimeSpan>? PcmSegmentConsumed; public event Action<PlaybackToken, int, int>? Word; public event Action<string>? Failed; public event Action<ReaderPlaybackState>? StateChanged;
  public ReaderPlaybackState State => local ? localState : system.State;
  public bool IsSpeaking => State is ReaderPlaybackState.Preparing or ReaderPlaybackState.Playing or ReaderPlaybackState.Paused;
  public bool IsPaused => State == ReaderPlaybackState.Paused; public bool IsPlaying => State == ReaderPlaybackState.Playing; public bool HasPlayer => local ? player != null : system.HasPlayer;
  public void Speak(string text, PlaybackToken token, string language, float rate, string voice = "")
  {
    // Stop runs first so the generation is bumped and the old player is torn down before this
    // session captures its generation below.
    if (disposed) return; Stop(); this.token = token; requestedRate = rate; local = ReaderPolicy.IsLocalVoice(voice);
    if (!local) { system.Speak(text, token, language, rate, voice); return; }
    // The first segment passes first=true, which makes the sample callback create a new player.
    long expected = generation; segmentGate.Begin(expected, token); SetState(ReaderPlaybackState.Preparing); GenerationIdle = GenerateAsync(text, token, voice, expected, 0, true);
  }
  public void AppendPiper(string text, PlaybackToken next, float rate, string voice, double pauseSeconds)
  {
    // Appending needs a live local player from Speak; it reuses the current generation, so a Stop
    // in between retires this work.
    if (disposed || !local || player == null) return;
    token = next; requestedRate = rate; pocketRate?.SetRequested(ReaderPolicy.PiperRate(rate));
    segmentGate.Begin(generation, next);
    GenerationIdle = GenerateAsync(text, next, voice, generation, pauseSeconds, false);
  }
  private bool Current(long expected) => !disposed && expected == Interlocked.Read(ref generation);
  private async Task GenerateAsync(string text, PlaybackToken segment, string voice, long expected, double pause, bool first)
  {
    IPortablePcmPlayer? stream = null;
    var diagnostics = new PcmStreamingDiagnostics(expected, segment);
    diagnostics.Write("session", $"voice={voice};first={first};characters={text.Length}");
    long frames = 0; int sampleRate = 0;
    try
    {
      // The gate keeps runtime loading and synthesis from overlapping with other segments, warming
      // or disposal.
      await nativeGate.WaitAsync(); Volatile.Write(ref generatingPcm, 1);
      try { if (!Current(expected)) return; await Task.Run(() =>
      {
        if (!Current(expected)) return; var assets = resolve(voice) ?? throw new InvalidOperationException(UiText.VoiceFilesMissing);
        runtime.Load(assets); if (!Current(expected)) return;
        // Later segments must reuse the existing player; the first creates one lazily once the
        // sample rate is known.
        stream = first ? null : player;
        if (!first && stream == null) throw new InvalidOperationException(UiText.SpeechFailed); string synthesized = LocalSpeechAudio.SynthesisText(text), trimmed = synthesized.Trim(); bool hasVisibleSpeech = trimmed.Length > 0;
        // The paragraph pause counts prior speech only if an earlier segment of this same
        // generation had visible text; a refused silence append ends quietly.
        if (!first) pause = LocalSpeechAudio.ParagraphPause(PlaybackRequestRate, pause, hasVisibleSpeech && Volatile.Read(ref spokenGeneration) == expected); if (pause > 0 && stream != null && !stream.AppendSilence(pause)) return;
        if (!Current(expected)) return; PcmTextStart? pendingSentence = null; TtsWordBoundary? pendingWord = null; bool pocket = assets.Engine == "pocket"; int timingGeneration = wordTimingActivity.Generation;
        Func<float[], int, int> onSamples = (samples, rate) =>
        {
          // Returns 1 to keep synthesizing and 0 to stop; every callback must report the same
          // positive sample rate, or the segment fails.
          if (!Current(expected)) return 0; if (rate <= 0 || sampleRate != 0 && sampleRate != rate) throw new InvalidOperationException("Formato PCM non valido."); sampleRate = rate; diagnostics.CallbackReceived(samples.Length, rate); if (stream == null) stream = CreatePlayer(rate, segment, expected, assets.Engine);
          // A sentence highlight on the very first samples is parked in initialSentence until the
          // player starts; later ones are tied to the stream position. For pocket voices with word
          // boundaries the sentence highlight is skipped, and its length is 0 while word timing is
          // hidden.
          if (pendingSentence is PcmTextStart marker) { pendingSentence = null; var sentence = marker.Sentence; if (first && frames == 0) Interlocked.Exchange(ref initialSentence, () => { if (!pocket || !marker.HasWord) { if (Current(expected)) Word?.Invoke(segment, sentence.Start, pocket && !wordTimingActivity.Active ? 0 : marker.HighlightLength); } }); else stream.MarkTextBoundary(() => Post(expected, () => { if (!pocket || !marker.HasWord) { if (Current(expected)) Word?.Invoke(segment, sentence.Start, pocket && !wordTimingActivity.Active ? 0 : marker.HighlightLength); } })); }
          // Word marks are queued only while the timing generation is unchanged and re-checked at
          // playback time, so toggling visibility drops pending highlights.
          if (pendingWord is { } boundary) { pendingWord = null; int wordGeneration = timingGeneration; if (wordTimingActivity.Current(wordGeneration)) stream.MarkWordBoundary(() => Post(expected, () => { if (Current(expected) && wordTimingActivity.Current(wordGeneration)) Word?.Invoke(segment, boundary.Start, boundary.Length); })); }
          // Queue wait is recorded even when Append throws.
          frames += samples.Length; long queued = Stopwatch.GetTimestamp(); try { bool scheduled = stream.Append(samples); if (scheduled) diagnostics.BufferScheduled(samples.Length, true, "destination=portable-player"); return scheduled && Current(expected) ? 1 : 0; } finally { diagnostics.QueueWait(Stopwatch.GetTimestamp() - queued); }
        };
        foreach (var request in LocalSpeechRequests.Create(text, pocket))
        {
          // Text with no visible speech skips synthesis and falls through to the silent paragraph
          // below.
          if (!Current(expected)) return; if (!hasVisibleSpeech) break; string part = synthesized.Substring(request.Start, request.Length);
          if (!string.IsNullOrWhiteSpace(part))
          {
            // A sentence gap is inserted only after some audio exists; its frames are counted too,
            // e.g. 0.3 s at 22050 Hz adds ceil(6615.0) = 6615 frames.
            double gap = frames > 0 ? LocalSpeechAudio.SentencePause(PlaybackRequestRate) : 0;
            if (gap > 0 && stream != null) { if (!stream.AppendSilence(gap) || !Current(expected)) return; frames += (long)Math.Ceiling(gap * sampleRate); }
            // Highlight length: full request length for non-pocket engines or pocket without
            // prepared timing while timing is active; 0 when words will highlight individually or
            // timing is hidden.
            timingGeneration = wordTimingActivity.Generation; int requestGeneration = timingGeneration; bool timingPrepared = pocket && wordTimingActivity.Current(requestGeneration) && runtime.PrepareWordTiming(); var textStart = new PcmTextStart(request.FirstSentence, !pocket || !timingPrepared && wordTimingActivity.Current(requestGeneration) ? request.Length : 0); pendingSentence = textStart;
            // Word boundaries are shifted by request.Start so they index the whole paragraph; the
            // predicate lets the runtime stop timing when visibility changes. nativeResult stays
            // -1 if generation throws.
            diagnostics.BeginNative("request", ReadingWordCount.Count(part), part.Length, pocket ? timingPrepared : null); bool generated = false; int nativeResult = -1; try { generated = timingPrepared
              ? runtime.GenerateWithWordTiming(part, assets.SpeakerId, onSamples, boundary => { textStart.HasWord = true; pendingWord = boundary with { Start = boundary.Start + request.Start }; }, () => wordTimingActivity.Current(requestGeneration))
              : runtime.Generate(part, assets.SpeakerId, onSamples); nativeResult = generated ? 1 : 0; } finally { diagnostics.EndNative(nativeResult); } if (!Current(expected)) return; if (!generated) throw new InvalidOperationException(UiText.SpeechFailed);
          }
        }
        // A paragraph that yielded no frames still gets silent audio, so a player exists and the
        // segment has a duration.
        if (!Current(expected)) return; if (frames == 0) LocalSpeechAudio.EmitSilentParagraph(text, assets, onSamples, PlaybackRequestRate, stream == null ? 0 : playerSampleRate);
        // A scene separator clears spokenGeneration, so the next paragraph pause is computed as if
        // nothing was spoken before it.
        if (SpeechText.IsSceneSeparator(text)) Interlocked.Exchange(ref spokenGeneration, -1);
        if (!Current(expected)) return; if (stream == null || frames == 0) throw new InvalidOperationException(UiText.SpeechFailed);
        if (hasVisibleSpeech) Interlocked.Exchange(ref spokenGeneration, expected);
        stream.TryStart(true);
      }); }
      finally { Volatile.Write(ref generatingPcm, 0); nativeGate.Release(); }
      if (!Current(expected) || stream == null) return;
      // Duration is frames over sample rate over player rate; 44100 frames at 22050 Hz at rate 2
      // gives 1 s.
      var duration = TimeSpan.FromSeconds((double)frames / sampleRate / ReaderPolicy.PiperRate(PlaybackRequestRate));
      stream.MarkSegmentConsumed(() => Post(expected, () => PcmSegmentConsumed?.Invoke(segment, duration)));
      // PcmSegmentReady is raised only when the segment gate releases this generation and segment.
      Post(expected, () => { if (segmentGate.GenerationReleased(expected, segment)) PcmSegmentReady?.Invoke(segment); });
    }
    catch (OperationCanceledException) when (!Current(expected)) { diagnostics.Write("cancelled", "reason=session-retired"); } catch (Exception error) { PlaybackLog.WriteException("PortableSpeechService.caught", error, 0, -1, null, "GenerateAsync"); Post(expected, () => { if (first || player == null) Fail(error.Message); else { failureAfterDrain = error.Message; player.Finish(); } }); } finally { diagnostics.Summary(); }
  }
  /// <summary>
  /// Both player callbacks are posted under the session generation. Start sets Playing, raises
  /// Started and runs the parked first highlight once; finish reports either the deferred failure
  /// or Idle plus Finished for the latest token.
  /// </summary>
  private IPortablePcmPlayer CreatePlayer(int sampleRate, PlaybackToken first, long expected, string engine)
  {
    playerSampleRate = sampleRate; var created = playerFactory(sampleRate, ReaderPolicy.PiperRate(requestedRate), () => Post(expected, () =>
    {
      SetState(ReaderPlaybackState.Playing); Started?.Invoke(first); Interlocked.Exchange(ref initialSentence, null)?.Invoke(); if (segmentGate.PlayerStarted(expected)) PcmSegmentReady?.Invoke(token);
    }), () => Post(expected, () => { if (failureAfterDrain is { } message) Fail(message); else { SetState(ReaderPlaybackState.Idle); Finished?.Invoke(token); } }));
    created.Failed += message => Post(expected, () => Fail(message));
    // Shares the lock with Stop, so a player built after a Stop is disposed rather than installed,
    // and the thrown cancellation is absorbed by GenerateAsync's filter.
    lock (playerOwnership)
    {
      if (Current(expected)) { player = created; if (engine == "pocket") pocketRate = new(created, ReaderPolicy.PiperRate(requestedRate), () => Current(expected) && Volatile.Read(ref generatingPcm) != 0, adaptiveClock, expected); return created; }
    }
    created.Dispose(); throw new OperationCanceledException();
  }
  /// <summary>
  /// Local playback cannot pause: it stops, returns true, and Resume then returns false.
  /// </summary>
  public bool Pause() { if (!local) return system.Pause(); if (!IsPlaying && State != ReaderPlaybackState.Preparing) return false; Stop(); return true; }
  public bool Resume() => !local && system.Resume();
  /// <summary>
  /// The rate goes to the adaptive controller when one exists, otherwise directly to the player.
  /// </summary>
  public void SetPiperRate(float rate) { requestedRate = rate; var adaptive = pocketRate; if (adaptive != null) adaptive.SetRequested(ReaderPolicy.PiperRate(rate)); else if (player != null) player.Rate = ReaderPolicy.PiperRate(rate); }
  public void PreparePiper(string text, PlaybackToken token, float rate, string voice)
  {
    // Runs only when the preparation tracker accepts this token, voice and rate combination.
    if (disposed || !preparation.Prepare(token, voice, rate)) return;
    // Piper prefetch is limited to model loading.
    _ = WarmAsync(token, rate, voice);
  }
  private async Task WarmAsync(PlaybackToken token, float rate, string voice)
  {
    try {
      // The ownership check after the gate wait skips warming that a newer request or Stop has
      // superseded.
      await nativeGate.WaitAsync(); try { if (disposed || !preparation.Owns(token, voice, rate)) return; var assets = resolve(voice) ?? throw new InvalidOperationException(UiText.VoiceFilesMissing); await Task.Run(() => runtime.Load(assets)); } finally { nativeGate.Release(); }
    } catch (Exception error) { PlaybackLog.WriteException("PortableSpeechService.caught", error, 0, -1, null, "WarmAsync"); if (preparation.Owns(token, voice, rate)) { preparation.Invalidate(); PlaybackLog.WriteDeferred("piper.prepare.failed", Interlocked.Read(ref generation), token.ParagraphIndex, error.GetType().Name, null); } }
  }
  public void Prefetch(string text, PlaybackToken token, float rate, string voice) { }
  /// <summary>
  /// Ignored unless it names the active local token; the player then drains and raises its finished
  /// callback.
  /// </summary>
  public void EndPcmSession(PlaybackToken token) { if (local && this.token == token) { pocketRate?.Complete(); player?.Finish(); } }
  public void Stop()
  {
    IPortablePcmPlayer? current; PocketAdaptiveRate? adaptive;
    // Bumping the generation and detaching the player under the same lock as CreatePlayer prevents
    // installing a player from a retired session.
    lock (playerOwnership) { Interlocked.Increment(ref generation); current = Interlocked.Exchange(ref player, null); adaptive = Interlocked.Exchange(ref pocketRate, null); }
    // Teardown happens outside the lock; the system backend is stopped regardless of mode.
    preparation.Invalidate(); segmentGate.Invalidate(); failureAfterDrain = null; adaptive?.Dispose(); if (current != null) current.Stop(); current?.Dispose(); system.Stop(); if (local) SetState(ReaderPlaybackState.Idle);
  }
  /// <summary>
  /// Stop runs first, so its Idle state is replaced by Failed before subscribers hear the message.
  /// </summary>
  private void Fail(string message) { PlaybackLog.Write("speech.portable.failed", generation, -1, "SpeechFailure", message); Stop(); SetState(ReaderPlaybackState.Failed); Failed?.Invoke(message); }
  /// <summary>
  /// The generation check runs on the dispatcher at execution time, not when posting.
  /// </summary>
  private void Post(long expected, Action action) => dispatch(() => { if (Current(expected)) action(); });
  private ReaderPlaybackState localState = ReaderPlaybackState.Idle;
  private void SetState(ReaderPlaybackState state) { if (localState == state) return; localState = state; StateChanged?.Invoke(state); }
  /// <summary>
  /// Waiting on the gate keeps the runtime from being disposed mid-synthesis; Stop makes in-flight
  /// work bail out first.
  /// </summary>
  public async Task UnloadPiperAsync() { Stop(); await nativeGate.WaitAsync(); try { runtime.Dispose(); } finally { nativeGate.Release(); } }
  /// <summary>
  /// disposed is set after Stop, and runtime disposal continues in the background once the gate is
  /// free.
  /// </summary>
  public void Dispose() { if (disposed) return; Stop(); disposed = true; system.Dispose(); _ = DisposeRuntimeAsync(); }
  private async Task DisposeRuntimeAsync() { await nativeGate.WaitAsync(); try { runtime.Dispose(); } finally { nativeGate.Release(); } }
}
