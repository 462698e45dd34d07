/*
 * Declares the reader's playback contract and a factory that builds it. Create wraps a platform
 * speech service in PreparedSpeechPlayback. It passes in a lookup from a local voice to its
 * catalog language, the main-thread dispatcher, and the catalog's action for cancelling automatic
 * updates. The platform service combines Windows speech, a portable TTS runtime, a Windows PCM
 * player factory and a lookup for local voice assets. It posts its callbacks to the
 * SynchronizationContext captured when it was created.
 */
using System.Linq;
using Microsoft.Maui.ApplicationModel;

namespace LanriRix.Maui;

public interface IReaderPlayback : IDisposable
{
    event Action<PlaybackToken>? Started;
    event Action<PlaybackToken>? PcmSegmentReady;
    event Action<PlaybackToken, TimeSpan>? PcmSegmentConsumed;
    event Action<PlaybackToken, int, int>? Word;
    event Action<PlaybackToken>? Finished;
    event Action<string>? Failed;
    event Action<ReaderPlaybackState>? StateChanged;
    ReaderPlaybackState State { get; }
    bool IsSpeaking { get; }
    bool IsPaused { get; }
    bool IsPlaying { get; }
    bool HasPlayer { get; }
    void Speak(string text, PlaybackToken token, string language, float rate, string voice = "");
    bool Pause();
    bool Resume();
    void SetPiperRate(float rate);
    void PreparePiper(string text, PlaybackToken token, float rate, string voice);
    void Prefetch(string text, PlaybackToken token, float rate, string voice);
    void AppendPiper(string text, PlaybackToken token, float rate, string voice, double pauseSeconds);
    void EndPcmSession(PlaybackToken token);
    void Stop();
    Task UnloadPiperAsync();
    /// <summary>
    /// The default body does nothing, so implementations that have no presentation state need not
    /// override it.
    /// </summary>
    void SetPresentationActive(bool active) { }
}

public static class ReaderPlaybackFactory
{
    /// <summary>
    /// The voice lookup returns null for voices that are not local or are not in the catalog.
    /// </summary>
    public static IReaderPlayback Create() => new PreparedSpeechPlayback(CreatePlatform(), voice =>
        IsLocalVoice(voice) ? VoiceCatalogStore.Current.Voices.FirstOrDefault(v => v.Id == LocalVoiceId(voice))?.Language : null,
        MainThread.BeginInvokeOnMainThread, null, VoiceCatalogStore.Current.CancelAutomaticUpdates);

    private static IReaderPlayback CreatePlatform()
    {
        // Create has to run on the UI thread, because this captures the current context for
        // posting callbacks and throws when there is none.
        SynchronizationContext context = SynchronizationContext.Current ?? throw new InvalidOperationException("Create speech service on the UI thread.");
        return new PortableSpeechService(
            new WindowsSpeechService(), new PortableTtsRuntime(),
            (sampleRate, rate, started, drained) => new WindowsPcmPlayer(sampleRate, rate, started, drained),
            ResolveLocalVoice,
            action => context.Post(_ => action(), null));
    }

    public static bool IsLocalVoice(string voice) => ReaderPolicy.IsLocalVoice(voice);
    /// <summary>
    /// Returns the text after the first colon, so "x:abc" gives "abc", and a voice that is not
    /// local is returned unchanged.
    /// </summary>
    public static string LocalVoiceId(string voice) => IsLocalVoice(voice) ? voice[(voice.IndexOf(':') + 1)..] : voice;
    public static string EngineId(string voice) => ReaderPolicy.EngineId(voice);
    public static bool SupportsLocalVoices =>
        OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsAndroid() || OperatingSystem.IsWindows()
        || OperatingSystem.IsLinux();

    /// <summary>
    /// Returns null for voices that are not local, without querying the catalog.
    /// </summary>
    private static VoiceAssets? ResolveLocalVoice(string voice) =>
        IsLocalVoice(voice) ? VoiceCatalogStore.Current.Assets(LocalVoiceId(voice)) : null;
}

/// <summary>A playback that holds the platform's audio session and can give it back.</summary>
public interface IPlaybackAudioSession
{
    Task ReleaseAudioSessionAsync();
}
