using System.Buffers;
using System.Collections.Concurrent;

namespace LanriRix.Maui;

internal static class PlaybackLogSwitches {
    internal const bool Enabled = true;
    internal const bool VerbosePcm = false;
    internal const bool VerboseReader = false;
    internal const bool Resources = true;

    /// <summary>
    /// Any real error is always written. Otherwise the default switches apply, with resource
    /// entries on and PCM and reader detail off.
    /// </summary>
    internal static bool ShouldWrite(string name, string error)
        => error is not null and not "none"
            || Allow(name, error, pcm: false, reader: false, resources: true);

    internal static bool Allow(string name, string error, bool pcm, bool reader, bool resources) {
        if (error is not null and not "none")
            return true;
        if (name.StartsWith("speech.memory.", StringComparison.Ordinal))
            return resources;
        if (!reader
            && (name.StartsWith("PCM-UI-DIAG.", StringComparison.Ordinal)
                || name is "position.viewport.observed" or "nowplaying.publish" or "reader.sentence.presented"))
            return false;
        if (!pcm && name.StartsWith("piper.pcm.diag.", StringComparison.Ordinal))
            return name is "piper.pcm.diag.session" or "piper.pcm.diag.segment.summary"
                or "piper.pcm.diag.generate.begin" or "piper.pcm.diag.request.failed"
                or "piper.pcm.diag.generate.end" or "piper.pcm.diag.queue.refill"
                or "piper.pcm.diag.queue.empty";
        return true;
    }
}
internal sealed class PocketRatePolicy(float requested) {
    private TimeSpan? playingSince, lowSince, lastReduction;
    internal float Requested { get; private set; } = requested;
    internal float Effective { get; private set; } = requested;
    internal bool SetRequested(float rate) {
        if (Math.Abs(rate - Requested) < .0001f)
            return false;
        // A new request restores Effective to the requested rate and clears all timers, undoing
        // earlier reductions.
        Requested = Effective = rate;
        playingSince = lowSince = lastReduction = null;
        return true;
    }
    internal bool Observe(TimeSpan now, bool playing, double? reserve) {
        // A paused, stopped or unreadable reserve resets the playing and low timers but keeps
        // lastReduction and the current Effective rate.
        if (!playing || reserve is not { } value || !double.IsFinite(value) || value < 0) {
            playingSince = lowSince = null;
            return false;
        }
        playingSince ??= now;
        // Ignores the first second of each playing stretch, so the buffer can fill after start or
        // resume before any reduction.
        if (now - playingSince.Value < TimeSpan.FromSeconds(1))
            return false;
        if (value >= .6) {
            lowSince = null;
            return false;
        }
        lowSince ??= now;
        var critical = value < .2;
        // The reserve must stay low for 0.25s when critical (under 0.2s of audio) or 0.75s
        // otherwise, and reductions are at least 0.5s or 1s apart, so brief dips do not ratchet
        // the rate down.
        if (now - lowSince.Value < TimeSpan.FromSeconds(critical ? .25 : .75)
            || lastReduction is { } last && now - last < TimeSpan.FromSeconds(critical ? .5 : 1))
            return false;
        // Steps down 0.10 when reserve is critical, otherwise 0.05, rounded to two decimals and
        // never below min(1, Requested). Example: Effective 1.50, critical, gives 1.40; Effective
        // 1.03, normal step, gives 1.00. A requested rate at or below 1 is never lowered.
        var next = Math.Max(Math.Min(1, Requested), MathF.Round(Effective - (critical ? .1f : .05f), 2));
        if (next >= Effective)
            return false;
        Effective = next;
        lastReduction = now;
        return true;
    }
}

internal sealed class PocketAdaptiveRate : IDisposable {
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    private readonly IPortablePcmPlayer player;
    private readonly Func<bool> generating;
    private readonly Func<TimeSpan> clock;
    private readonly PocketRatePolicy policy;
    private readonly long generation;
    private bool completed, disposed;
    internal PocketAdaptiveRate(IPortablePcmPlayer player, float requested, Func<bool> generating, Func<TimeSpan>? clock = null, long generation = 0) {
        this.player = player;
        this.generating = generating;
        policy = new(requested);
        this.generation = generation;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        this.clock = clock ?? (() => System.Diagnostics.Stopwatch.GetElapsedTime(started));
        var cancellation = stop.Token;
        _ = Task.Run(() => RunAsync(cancellation));
    }
    internal float Effective { get { lock (gate) return policy.Effective; } }
    internal void SetRequested(float rate) {
        lock (gate) {
            if (!disposed && policy.SetRequested(rate))
                player.Rate = policy.Effective;
        }
    }
    private async Task RunAsync(CancellationToken cancellation) {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try {
            while (await timer.WaitForNextTickAsync(cancellation)) {
                lock (gate) {
                    if (disposed || completed)
                        return;
                    // Rates at or below normal are never reduced, so the player is not polled for
                    // them.
                    if (policy.Effective <= 1)
                        continue;
                }
                var playing = generating() && player.IsPlaying;
                var reserve = playing ? player.AdaptiveReserveSeconds : null;
                lock (gate) {
                    if (disposed || completed)
                        return;
                    // Generating and IsPlaying are read again under the lock because they can
                    // change while the reserve is being read outside it.
                    if (policy.Observe(clock(), playing && generating() && player.IsPlaying, reserve)) {
                        player.Rate = policy.Effective;
                        PlaybackLog.WriteDeferred("pocket.rate.reduced", generation, -1,
                            detail: FormattableString.Invariant($"requestedPlaybackRate={policy.Requested:F3};effectivePlaybackRate={policy.Effective:F3};reserveSeconds={reserve:F3};floor=1;scope=session"));
                    }
                }
            }
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        } catch (Exception error) {
            PlaybackLog.WriteException("PocketAdaptiveRate.caught", error, detail: nameof(RunAsync));
            // Disposal can race with a failure, so the session entry is written only while the
            // monitor is still live.
            lock (gate) if (!disposed)
                PlaybackLog.WriteDeferred("pocket.rate.monitor.failed", generation, -1, error.GetType().Name);
        }
    }
    internal void Complete() { lock (gate) { if (!disposed && !completed) { completed = true; stop.Cancel(); } } }
    public void Dispose() { lock (gate) { if (!disposed) { disposed = true; stop.Cancel(); stop.Dispose(); } } }
}
