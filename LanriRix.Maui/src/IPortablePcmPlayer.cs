/*
 * Defines a streaming PCM player that takes float sample blocks and silence, starts, pauses and
 * stops playback, and also defines the native output it schedules those blocks onto.
 */
namespace LanriRix.Maui;

interface IPortablePcmPlayer : IDisposable {
    event Action<string>? Failed;
    bool Append(float[] samples);
    bool AppendSilence(double seconds);
    bool TryStart(bool force);
    bool HasStarted { get; }
    bool IsPlaying { get; }
    double BufferedPlaybackSeconds { get; }
    float Rate { set; }
    void Pause();
    bool Resume();
    void MarkSegmentConsumed(Action callback);
    void Finish();
    void Stop();
    double? AdaptiveReserveSeconds => BufferedPlaybackSeconds;
    Task Retirement => Task.CompletedTask;
    string DiagnosticSnapshot() => "delivery=platform";
    void MarkTextBoundary(Action callback) => MarkSegmentConsumed(callback);
    /// <summary>
    /// Word marks fall through to text marks, which by default fall through to segment marks, so
    /// overriding MarkSegmentConsumed alone covers all three.
    /// </summary>
    void MarkWordBoundary(Action callback) => MarkTextBoundary(callback);
}

/// <summary>A native audio output fed with scheduled float sample blocks.</summary>
interface IPcmNativeOutput : IDisposable {
    void Start();
    void Schedule(float[] samples, Action played);
    void Pause();
    void Play();
    void Stop();
    void SetRate(float rate);
    /// <summary>The output's playhead in frames, when it has one.</summary>
    bool TryGetFrame(out long frame);
}
