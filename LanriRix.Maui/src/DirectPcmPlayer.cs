/*
 * Streams float PCM straight to a native output, keeping at most a quarter second of written but
 * unplayed frames and blocking the caller of Append while that limit is reached. Each write runs
 * synchronously on a PcmNativeExecutor, and the native completion callback for each batch reports
 * its cumulative end frame back through Played. Played advances the played counter, which releases
 * waiting writers, fires segment-boundary callbacks and reports the drain once Finish has been
 * called. Pause and Resume are posted without waiting. Stop cancels the shared token and queues
 * disposal of the output as the Retirement task.
 */
using System.Threading.Tasks;

namespace LanriRix.Maui;

internal sealed class DirectPcmPlayer : IPortablePcmPlayer
{
    private readonly PcmNativeExecutor executor;
    private readonly int sampleRate;
    /// <summary>
    /// Limit on frames written but not yet played; for example 48000 Hz gives 12000 frames (0.25
    /// s), and rates below 4 still get 1.
    /// </summary>
    private readonly int maximumFrames;
    private readonly Action started;
    private readonly Action drained;
    private readonly object gate = new();
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Callbacks keyed by the accepted frame count when they were registered; accepted only grows,
    /// so the list stays in frame order and Played drains it from the front.
    /// </summary>
    private readonly List<(long Frame, Action Callback)> boundaries = [];
    private IPcmNativeOutput? output;
    /// <summary>
    /// Cumulative frames handed to the output; each sample counts as one frame. Together with
    /// played it gives the pending count used for back-pressure and buffering.
    /// </summary>
    private long accepted;
    private long played;
    private bool nativeStarted;
    private bool startedReported;
    private bool stopped;
    private bool paused;
    private bool ended;
    private bool drainedReported;
    private Task retirement = Task.CompletedTask;

    public event Action<string>? Failed;

    internal DirectPcmPlayer(
        int sampleRate,
        Action started,
        Action drained,
        PcmNativeExecutor executor,
        Func<IPcmNativeOutput> createOutput)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        this.sampleRate = sampleRate;
        this.started = started;
        this.drained = drained;
        this.executor = executor;
        maximumFrames = Math.Max(1, sampleRate / 4);
        // Creation is queued and not awaited, so the constructor returns before output exists;
        // later executor actions read it with the null-forgiving operator.
        PcmNativeExecutor.Observe(executor.Run("pocket-create", () =>
        {
            output = createOutput();
        }, cancellation.Token), null);
    }

    public Task Retirement
    {
        get
        {
            lock (gate)
            {
                return retirement;
            }
        }
    }

    public bool HasStarted
    {
        get
        {
            lock (gate)
            {
                return startedReported;
            }
        }
    }

    public bool IsPlaying
    {
        get
        {
            lock (gate)
            {
                return startedReported && !paused && !stopped;
            }
        }
    }

    public double BufferedPlaybackSeconds
    {
        get
        {
            lock (gate)
            {
                // For example, 24000 pending frames at 48000 Hz report 0.5 seconds.
                return stopped ? 0 : (double)(accepted - played) / sampleRate;
            }
        }
    }

    public float Rate { set { } }

    public string DiagnosticSnapshot()
    {
        lock (gate)
        {
            return "delivery=direct;managedPcmQueue=0;" +
                $"nativePendingFrames={accepted - played};sampleRate={sampleRate};" +
                $"started={startedReported};stopped={stopped}";
        }
    }

    /// <summary>
    /// Blocks until the action finishes on the executor. Cancellation by Stop returns false; any
    /// other error stops the player and is rethrown to the caller.
    /// </summary>
    private bool Invoke(string name, Action action)
    {
        try
        {
            executor.Run(name, action, cancellation.Token).WaitAsync(cancellation.Token).GetAwaiter().GetResult();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("DirectPcmPlayer.cleanup.failed", error);
            Stop();
            throw;
        }
    }

    public bool Append(float[] samples)
    {
        if (samples.Length == 0)
        {
            return true;
        }

        long end;
        lock (gate)
        {
            // Finish and Stop pulse gate, so a blocked writer wakes and returns false instead of
            // waiting out the timeout.
            while (!stopped && !ended && accepted - played >= maximumFrames)
            {
                // A 15-second wait with no progress counts as a stalled device, unless the player is
                // paused; the condition is checked again so a wakeup that came right at the timeout
                // is not treated as a stall.
                if (!Monitor.Wait(gate, TimeSpan.FromSeconds(15)) &&
                    !stopped && !ended && !paused && accepted - played >= maximumFrames)
                {
                    throw new TimeoutException(UiText.AudioFailed);
                }
            }

            if (stopped || ended)
            {
                return false;
            }

            // The end frame is reserved under the lock before the write, so the completion
            // callback can report the cumulative position this batch reaches.
            end = accepted += samples.Length;
        }

        if (!Invoke("pocket-write", () =>
        {
            if (!nativeStarted)
            {
                output!.Start();
                nativeStarted = true;
                // A Pause made before the first write reached an output not yet started, so the
                // output it starts is paused again; Resume plays it.
                bool hold;
                lock (gate) hold = paused;
                if (hold) output.Pause();
            }

            // Played runs when the output reports this batch done, with the end frame captured
            // above.
            output!.Schedule(samples, () => Played(end));
        }))
        {
            return false;
        }

        bool start;
        lock (gate)
        {
            if (stopped)
            {
                return false;
            }
            // Only the first successful write reports started, and it does so outside the lock.
            start = !startedReported;
            startedReported = true;
        }
        if (start)
        {
            started();
        }
        return true;
    }

    public bool AppendSilence(double seconds) =>
        PcmSilence.Append(seconds, sampleRate, Math.Max(1, sampleRate * 80 / 1000), Append);

    /// <summary>
    /// True once a write has reached the output and Stop has not cancelled the token; force does
    /// not change the result.
    /// </summary>
    public bool TryStart(bool force) =>
        HasStarted && cancellation.Token.IsCancellationRequested is false;

    public void MarkSegmentConsumed(Action callback)
    {
        bool immediate;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            // If everything accepted has already played, the callback runs at once; otherwise it
            // waits for Played to reach the current accepted count.
            immediate = played >= accepted;
            if (!immediate)
            {
                boundaries.Add((accepted, callback));
            }
        }
        if (immediate)
        {
            callback();
        }
    }

    public void Finish()
    {
        bool drain;
        lock (gate)
        {
            if (stopped || ended)
            {
                return;
            }
            ended = true;
            // With nothing pending, drained is reported here; otherwise Played reports it when the
            // last frame completes. drainedReported keeps it to one report.
            drain = played >= accepted;
            Monitor.PulseAll(gate);
            if (drain)
            {
                drainedReported = true;
            }
        }
        if (drain)
        {
            drained();
        }
    }

    private void Played(long frame)
    {
        var callbacks = new List<Action>();
        bool drain;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            // Math.Max keeps played from moving back if completions arrive out of order.
            played = Math.Max(played, frame);
            // For example, a boundary at 1000 stays queued through Played(600) and fires at
            // Played(1000).
            while (boundaries.Count > 0 && boundaries[0].Frame <= played)
            {
                callbacks.Add(boundaries[0].Callback);
                boundaries.RemoveAt(0);
            }
            drain = ended && played >= accepted && !drainedReported;
            if (drain)
            {
                drainedReported = true;
            }
            Monitor.PulseAll(gate);
        }
        // Callbacks run after the lock is released, so user code never runs while gate is held.
        foreach (var callback in callbacks)
        {
            callback();
        }
        if (drain)
        {
            drained();
        }
    }

    public void Pause()
    {
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            paused = true;
        }
        Post("pocket-pause", () => output!.Pause());
    }

    public bool Resume()
    {
        lock (gate)
        {
            if (stopped || !paused)
            {
                return false;
            }
            paused = false;
        }
        Post("pocket-resume", () => output!.Play());
        return true;
    }

    private void Post(string name, Action action)
    {
        // Errors after Stop are ignored; an earlier failure stops the player and raises Failed
        // with the message.
        PcmNativeExecutor.Observe(executor.Run(name, action, cancellation.Token), error =>
        {
            if (!cancellation.Token.IsCancellationRequested)
            {
                Stop();
                Failed?.Invoke(error.Message);
            }
        });
    }

    public void Stop()
    {
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            stopped = true;
            // Boundary callbacks still queued never run after Stop.
            boundaries.Clear();
            cancellation.Cancel();
            Monitor.PulseAll(gate);
            // Retirement runs with CancellationToken.None, so it is not skipped by the
            // cancellation just requested.
            retirement = executor.Run("pocket-retire", () =>
            {
                output?.Stop();
                output?.Dispose();
                output = null;
            }, CancellationToken.None, true);
        }
        PcmNativeExecutor.Observe(retirement, null);
    }

    public void Dispose() => Stop();
}
