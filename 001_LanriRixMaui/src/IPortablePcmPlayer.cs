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
    /// <summary>
    /// Defaults to the whole buffered duration.
    /// </summary>
    double? AdaptiveReserveSeconds => BufferedPlaybackSeconds;
    Task Retirement => Task.CompletedTask;
    string DiagnosticSnapshot() => "delivery=platform";
    /// <summary>
    /// Unless overridden, word marks fall back to text marks, which fall back to segment-consumed
    /// marks.
    /// </summary>
    void MarkTextBoundary(Action callback) => MarkSegmentConsumed(callback);
    void MarkWordBoundary(Action callback) => MarkTextBoundary(callback);
}
