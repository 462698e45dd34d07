namespace LanriRix.Maui;

// Read-aloud lifecycle state. Platform-neutral: no MAUI/TTS types and no logging.
// Every transition returns true only when the state actually changed.
public sealed class PlaybackRegulator
{
    /// <summary>
    /// Starts at the enum's default value; only Transition changes it.
    /// </summary>
    public ReaderPlaybackState State { get; private set; }

    // Any active state (Preparing / Playing / Paused).
    public bool IsSpeaking => State is ReaderPlaybackState.Preparing
        or ReaderPlaybackState.Playing or ReaderPlaybackState.Paused;

    /// <summary>
    /// Paused still counts as speaking for IsSpeaking, so Finished and Stop also end a paused
    /// session.
    /// </summary>
    public bool IsPaused => State == ReaderPlaybackState.Paused;

    public bool IsPlaying => State == ReaderPlaybackState.Playing;

    // Moves to Preparing. Returns true when the state changed.
    public bool Begin() => Transition(ReaderPlaybackState.Preparing);

    // Audio actually started → Playing. Only valid from Preparing; a start in any
    // other state is ignored.
    public bool Started() => State == ReaderPlaybackState.Preparing
        ? Transition(ReaderPlaybackState.Playing)
        : false;

    // Pause from Preparing or Playing, once the engine confirms it has stopped.
    public bool Pause(bool nativeStopped) =>
        State is ReaderPlaybackState.Preparing or ReaderPlaybackState.Playing && nativeStopped
            ? Transition(ReaderPlaybackState.Paused)
            : false;

    // Resume only when paused and the engine confirmed it is speaking again.
    public bool Resume(bool nativeResumed) =>
        State == ReaderPlaybackState.Paused && nativeResumed
            ? Transition(ReaderPlaybackState.Playing)
            : false;

    // Natural end of speech while active → Idle.
    public bool Finished() => IsSpeaking ? Transition(ReaderPlaybackState.Idle) : false;

    // Idle → Idle returns false.
    public bool Stop() => State != ReaderPlaybackState.Idle ? Transition(ReaderPlaybackState.Idle) : false;

    /// <summary>
    /// Allowed from any state, Idle included; a second Fail while already Failed returns false.
    /// Stop is the only way out of Failed, since Finished, Started, Pause and Resume all ignore it.
    /// </summary>
    public bool Fail() => Transition(ReaderPlaybackState.Failed);

    private bool Transition(ReaderPlaybackState next)
    {
        // A repeated request for the current state reports no change, so duplicate engine
        // callbacks trigger the caller's reaction only once.
        if (State == next)
        {
            return false;
        }

        State = next;
        return true;
    }
}

/// <summary>
/// Read-aloud state shown by the reader; Idle is the default, and Stop returns to it, so Stopped
/// names the same state.
/// </summary>
public enum ReaderPlaybackState
{
    Idle,
    Preparing,
    Buffering,
    Translating,
    Playing,
    Paused,
    Failed,
    Stopped = Idle,
}
