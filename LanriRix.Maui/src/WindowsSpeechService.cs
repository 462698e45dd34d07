/*
 * Plays text aloud through the platform speech synthesizer, reporting progress as events that are
 * always raised on the UI thread the service was created on. Each Speak call builds a Request
 * carrying its own synthesizer, player and generation number, synthesizes the whole text to a
 * stream, then plays it while forwarding word-boundary cues. Every player callback is posted
 * through Dispatch, which runs it only while that request is still current, so callbacks from a
 * replaced, stopped or failed request are dropped. Pause, Resume, Stop and the player callbacks
 * all move one shared State, and listeners hear about a change only when the value really changes.
 */
using System.Threading;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace LanriRix.Maui;

public sealed partial class WindowsSpeechService : IReaderPlayback
{
    sealed partial class Request(
        long generation,
        PlaybackToken token,
        int textLength,
        float rate)
        : IDisposable
    {
        /// <summary>
        /// Copied from the service counter when the request is made; IsCurrent compares it with the
        /// service's latest generation.
        /// </summary>
        public long Generation { get; } = generation;
        public PlaybackToken Token { get; } = token;
        /// <summary>
        /// Upper bound for word cues: a cue whose end position is at or past this length is
        /// ignored.
        /// </summary>
        public int TextLength { get; } = textLength;
        public float Rate { get; } = rate;
        public SpeechSynthesizer Synthesizer { get; } = new();
        public MediaPlayer Player { get; } = new();
        public SpeechSynthesisStream? Stream { get; set; }
        public MediaSource? Source { get; set; }
        public MediaPlaybackItem? Item { get; set; }
        /// <summary>
        /// Read by Speak after synthesis and by OnOpened, so a pause taken while the text is still
        /// being synthesized keeps playback from starting.
        /// </summary>
        public bool PauseRequested { get; set; }
        /// <summary>
        /// Each word track is kept with its handler, which also lets RegisterWordTracks skip tracks
        /// it has already wired.
        /// </summary>
        public List<(
            TimedMetadataTrack Track,
            TypedEventHandler<TimedMetadataTrack, MediaCueEventArgs> Handler)> WordTracks { get; } = [];
        bool disposed;

        /// <summary>
        /// Runs one cleanup step and logs any exception instead of throwing, so a single failing
        /// step does not stop the steps after it.
        /// </summary>
        void Release(Action release)
        {
            try
            {
                release();
            }
            catch (Exception error)
            {
                PlaybackLog.WriteException(
                    "WindowsSpeechService.caught",
                    error,
                    context: "Release");
                PlaybackLog.Write(
                    "windows.speech.cleanup.failed",
                    Generation,
                    Token.ParagraphIndex,
                    error.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Captured at construction so that Dispatch can post to it from the player's background
    /// threads.
    /// </summary>
    readonly SynchronizationContext context;
    Request? current;
    long generation;
    bool disposed;

    public event Action<PlaybackToken>? Started;
    public event Action<PlaybackToken>? PcmSegmentReady;
    public event Action<PlaybackToken, TimeSpan>? PcmSegmentConsumed;
    public event Action<PlaybackToken, int, int>? Word;
    public event Action<PlaybackToken>? Finished;
    public event Action<string>? Failed;
    public event Action<ReaderPlaybackState>? StateChanged;

    public ReaderPlaybackState State { get; private set; } = ReaderPlaybackState.Idle;
    public bool IsSpeaking => State is
        ReaderPlaybackState.Preparing or
        ReaderPlaybackState.Playing or
        ReaderPlaybackState.Buffering;
    public bool IsPaused => State == ReaderPlaybackState.Paused;
    public bool IsPlaying => State == ReaderPlaybackState.Playing;
    /// <summary>
    /// True only once synthesis has finished and a media source exists for the current request.
    /// </summary>
    public bool HasPlayer => !disposed && current?.Source is not null;

    public WindowsSpeechService()
    {
        // Fails fast off the UI thread, because without a synchronization context there is nowhere
        // to post callbacks.
        context = SynchronizationContext.Current
            ?? throw new InvalidOperationException("Create speech service on the UI thread.");
    }

    /// <summary>
    /// Returns at its first await; the outcome arrives later through Started, Word, Finished or
    /// Failed. Nothing escapes this async void method because each step sits inside a try block.
    /// </summary>
    public async void Speak(string text, PlaybackToken token, string language, float rate,
        string voice = "")
    {
        if (disposed)
            return;

        // The old request is detached before it is disposed, so its pending callbacks fail
        // IsCurrent.
        Request? previous = current;
        current = null;
        previous?.Dispose();
        Request? request;
        try
        {
            long nextGeneration = ++generation;
            request = new Request(
                nextGeneration,
                token,
                text.Length,
                Math.Clamp(rate * 2.0f, 0.5f, 1.5f));
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException(
                "WindowsSpeechService.caught",
                error,
                context: "Speak");
            SetState(ReaderPlaybackState.Failed);
            Failed?.Invoke(error.Message);
            return;
        }
        current = request;

        void OnEnded(MediaPlayer _, object __) =>
            Dispatch(request, () => Complete(request));

        void OnFailed(MediaPlayer _, MediaPlayerFailedEventArgs args)
        {
            PlaybackLog.Write(
                "windows.speech.media.failed",
                request.Generation,
                -1,
                args.Error.ToString(),
                $"message={args.ErrorMessage};extended={args.ExtendedErrorCode}");
            Dispatch(request, () => Fail(request, args.ErrorMessage));
        }

        void OnOpened(MediaPlayer _, object __) => Dispatch(request, () =>
        {
            // The rate is set again here once media has opened, and a pause asked for during
            // loading is applied now.
            request.Player.PlaybackSession.PlaybackRate = request.Rate;
            if (request.PauseRequested) request.Player.Pause();
        });

        void OnPlaybackStateChanged(MediaPlaybackSession session, object _) =>
            Dispatch(request, () =>
            {
                // Moves to Playing only from Preparing or Buffering. After Resume sets Preparing,
                // Started is raised again when playback actually restarts.
                if (session.PlaybackState != MediaPlaybackState.Playing ||
                    request.PauseRequested || !IsSpeaking || IsPlaying)
                {
                    return;
                }
                SetState(ReaderPlaybackState.Playing);
                Started?.Invoke(request.Token);
            });

        try
        {
            request.Player.MediaEnded += OnEnded;
            request.Player.MediaFailed += OnFailed;
            request.Player.MediaOpened += OnOpened;
            request.Player.PlaybackSession.PlaybackStateChanged += OnPlaybackStateChanged;
            WindowsPlaybackHost.Connect(request.Player);
            SetState(ReaderPlaybackState.Preparing);
            PlaybackLog.Write(
                "windows.speech.request",
                request.Generation,
                token.ParagraphIndex);
            // Picks a voice in three steps: the exact voice Id, then the exact language tag
            // ignoring case, then any voice whose language starts with the primary subtag (for
            // example, "en-GB" gives "en", which matches "en-US"). If none matches, the
            // synthesizer keeps its default voice.
            VoiceInformation? selectedVoice = SpeechSynthesizer.AllVoices.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, voice, StringComparison.Ordinal)) ??
                SpeechSynthesizer.AllVoices.FirstOrDefault(candidate =>
                    string.Equals(candidate.Language, language, StringComparison.OrdinalIgnoreCase)) ??
                SpeechSynthesizer.AllVoices.FirstOrDefault(candidate =>
                    candidate.Language.StartsWith(language.Split('-')[0], StringComparison.OrdinalIgnoreCase));
            if (selectedVoice is not null)
                request.Synthesizer.Voice = selectedVoice;
            request.Synthesizer.Options.IncludeWordBoundaryMetadata = true;
            SpeechSynthesisStream stream =
                await request.Synthesizer.SynthesizeTextToStreamAsync(text);
            // While synthesis was running, Stop, Dispose or a newer Speak may have replaced this
            // request; the stream is then dropped unused.
            if (!IsCurrent(request))
            {
                stream.Dispose();
                return;
            }

            request.Stream = stream;
            request.Source = MediaSource.CreateFromStream(stream, stream.ContentType);
            request.Item = new MediaPlaybackItem(request.Source);
            // Word tracks can appear after the item is created, so registration runs now and again
            // on every track change.
            request.Item.TimedMetadataTracksChanged += (_, _) =>
                Dispatch(request, () => RegisterWordTracks(request));
            RegisterWordTracks(request);
            request.Player.Source = request.Item;
            request.Player.PlaybackSession.PlaybackRate = request.Rate;
            if (!request.PauseRequested) request.Player.Play();
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException(
                "WindowsSpeechService.caught",
                error,
                context: "Speak");
            Dispatch(request, () => Fail(request, error.Message));
        }
    }

    public bool Pause()
    {
        Request? request = current;
        // A pause is accepted only while Preparing or Playing, so a second Pause or a Pause while
        // Idle returns false.
        if (request is null || State is
            not (ReaderPlaybackState.Preparing or ReaderPlaybackState.Playing))
        {
            return false;
        }
        request.PauseRequested = true;
        request.Player.Pause();
        SetState(ReaderPlaybackState.Paused);
        return true;
    }

    public bool Resume()
    {
        Request? request = current;
        if (request is null || !IsPaused)
            return false;
        request.PauseRequested = false;
        // Goes back to Preparing rather than Playing; the PlaybackStateChanged handler moves to
        // Playing once the session reports it. If synthesis is still running, Speak starts
        // playback itself because PauseRequested is now cleared.
        SetState(ReaderPlaybackState.Preparing);
        if (request.Source is not null)
            request.Player.Play();
        return true;
    }

    /// <summary>
    /// The Piper and PCM members do nothing in this service; UnloadPiperAsync returns an already
    /// completed task.
    /// </summary>
    public void SetPiperRate(float rate) { }
    public void PreparePiper(string text, PlaybackToken token, float rate, string voice) { }
    public void Prefetch(string text, PlaybackToken token, float rate, string voice) { }
    public void AppendPiper(string text, PlaybackToken token, float rate, string voice,
        double pauseSeconds) { }
    public void EndPcmSession(PlaybackToken token) { }
    public Task UnloadPiperAsync() => Task.CompletedTask;

    public void Stop()
    {
        if (disposed)
            return;

        // Bumping the generation invalidates every callback already posted, even when there is no
        // current request.
        generation++;
        Request? request = current;
        current = null;
        request?.Dispose();
        SetState(ReaderPlaybackState.Idle);
    }

    public void Dispose()
    {
        if (disposed)
            return;

        // Stop runs before the flag is set because Stop returns at once when the service is
        // disposed.
        Stop();
        disposed = true;
    }

    bool IsCurrent(Request request) =>
        !disposed && request.Generation == generation && ReferenceEquals(current, request);

    /// <summary>
    /// The check runs when the posted work executes, not when it is queued, so work queued just
    /// before Stop is still discarded.
    /// </summary>
    void Dispatch(Request request, Action action) =>
        context.Post(_ =>
        {
            if (IsCurrent(request))
                action();
        }, null);

    void RegisterWordTracks(Request request)
    {
        if (!IsCurrent(request) || request.Item is null)
            return;

        for (int index = 0; index < request.Item.TimedMetadataTracks.Count; index++)
        {
            TimedMetadataTrack track = request.Item.TimedMetadataTracks[index];
            // Only speech tracks labelled "SpeechWord" carry word boundaries, and a track already
            // in WordTracks is skipped so repeated calls do not subscribe twice.
            if (track.TimedMetadataKind != TimedMetadataKind.Speech ||
                track.Label != "SpeechWord" ||
                request.WordTracks.Any(subscription => ReferenceEquals(subscription.Track, track)))
            {
                continue;
            }

            TypedEventHandler<TimedMetadataTrack, MediaCueEventArgs> entered = (_, args) =>
            {
                // Cue positions are inclusive. A cue from 4 to 8 gives start 4 and length 5;
                // negative, reversed or out-of-range spans are dropped.
                if (args.Cue is not SpeechCue
                    {
                        StartPositionInInput: int start,
                        EndPositionInInput: int end
                    } || start < 0 || end < start || end >= request.TextLength)
                {
                    return;
                }

                Dispatch(request, () =>
                {
                    // Words are forwarded only while Playing, so cues delivered during a pause are
                    // not shown.
                    if (IsPlaying)
                        Word?.Invoke(request.Token, start, end - start + 1);
                });
            };
            track.CueEntered += entered;
            request.WordTracks.Add((track, entered));
            // Application-presented mode makes the player raise CueEntered to this code instead of
            // rendering the track.
            request.Item.TimedMetadataTracks.SetPresentationMode(
                (uint)index, TimedMetadataTrackPresentationMode.ApplicationPresented);
        }
    }

    void Complete(Request request)
    {
        // The end of media is ignored unless the service is still Preparing, Playing or Buffering.
        if (!IsCurrent(request) || !IsSpeaking)
            return;

        SetState(ReaderPlaybackState.Idle);
        Finished?.Invoke(request.Token);
    }

    void Fail(Request request, string message)
    {
        if (!IsCurrent(request))
            return;

        // The request is detached before disposal so that its remaining callbacks are ignored.
        current = null;
        PlaybackLog.Write(
            "speech.windows.failed",
            request.Generation,
            -1,
            "SpeechFailure",
            message);
        request.Dispose();
        SetState(ReaderPlaybackState.Failed);
        Failed?.Invoke(message);
    }

    void SetState(ReaderPlaybackState state)
    {
        // Setting the same state again raises no StateChanged event.
        if (State == state)
            return;
        State = state;
        StateChanged?.Invoke(state);
    }
}
