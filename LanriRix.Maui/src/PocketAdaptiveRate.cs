using System.Buffers;
using System.Collections.Concurrent;

namespace LanriRix.Maui;

/// <summary>
/// Runs a half-second background loop that may lower the player's rate while a faster-than-normal
/// rate is in effect; every policy read and player rate write happens under gate.
/// </summary>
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
        // Without an injected clock, time is measured from construction, so the policy sees
        // elapsed session time.
        this.clock = clock ?? (() => System.Diagnostics.Stopwatch.GetElapsedTime(started));
        // The token is captured before the loop starts, so the task never reads stop.Token after
        // Dispose may have disposed the source.
        var cancellation = stop.Token;
        _ = Task.Run(() => RunAsync(cancellation));
    }
    internal float Effective { get { lock (gate) return policy.Effective; } }
    internal void SetRequested(float rate) {
        lock (gate) {
            // The player rate changes only when the policy reports a change and the instance is
            // not disposed.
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
                    // At an effective rate of 1 or less there is nothing to reduce, so the player
                    // is not queried.
                    if (policy.Effective <= 1)
                        continue;
                }
                // Player state is read outside the lock; generation and playback are checked again
                // inside it, so Observe sees playing only if it still holds. Reserve stays null
                // when not playing.
                var playing = generating() && player.IsPlaying;
                var reserve = playing ? player.AdaptiveReserveSeconds : null;
                lock (gate) {
                    if (disposed || completed)
                        return;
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
            lock (gate) if (!disposed)
                PlaybackLog.WriteDeferred("pocket.rate.monitor.failed", generation, -1, error.GetType().Name);
        }
    }
    internal void Complete() { lock (gate) { if (!disposed && !completed) { completed = true; stop.Cancel(); } } }
    /// <summary>
    /// Complete only stops the loop; Dispose also disposes the source and makes later SetRequested
    /// calls no-ops.
    /// </summary>
    public void Dispose() { lock (gate) { if (!disposed) { disposed = true; stop.Cancel(); stop.Dispose(); } } }
}
