/*
 * Feeds streamed float PCM to a native output that is touched only inside actions run on a
 * PcmNativeExecutor, blocking producers while too much audio is queued and starting playback once
 * about 0.12 s is buffered. Each append reserves frames and a buffer number under gate, then
 * schedules a copy on the executor. That buffer's consumption callback returns the frames and
 * fires segment boundaries. Word boundaries are tied to native sample times and released by a 30
 * ms playhead poll. After Finish, Drained is raised once the queue, pending word markers and
 * running word callbacks are all empty; Stop cancels pending work and retires the output on the
 * executor.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanriRix.Maui;

sealed class BufferedPcmPlayer : IPortablePcmPlayer
{
    readonly PcmNativeExecutor executor;
    IPcmNativeOutput? output;
    /// <summary>
    /// Frames needed before playback starts on its own: 0.12 s and at least one, so 2880 at 24000
    /// Hz.
    /// </summary>
    readonly int startFrames;
    /// <summary>
    /// Queue limit for producers, 1.5 s of PCM but never below startFrames; 36000 frames at 24000
    /// Hz.
    /// </summary>
    readonly int maximumFrames;
    /// <summary>
    /// Chooses the capacity basis: true waits on the render clock's remaining reserve, false waits
    /// on frames not yet reported consumed.
    /// </summary>
    readonly bool usePlaybackReserve;
    const double RefillPlaybackSeconds = 1.5;
    internal int SampleRate => sampleRate;
    readonly int sampleRate;
    readonly CancellationTokenSource cancellation = new();
    Task retirement = Task.CompletedTask;
    /// <summary>
    /// Guards all mutable state below and is also the monitor that waiting producers block on;
    /// Consumed, rate changes, pause, resume and Stop pulse it.
    /// </summary>
    readonly object gate = new();
    readonly List<(long Buffer, Action Callback)> segmentBoundaries = [];
    readonly PcmWordMarkers wordMarkers = new();
    int queuedFrames;
    float playerRate;
    /// <summary>
    /// Stopwatch timestamp at which the queue ran dry during playback, or 0; the next append
    /// reports the gap and resets it.
    /// </summary>
    long queueEmptyAt;
    /// <summary>
    /// Native sample time just past the last scheduled audio, meaningful only while queuedTailKnown
    /// is true; word markers are bound to it.
    /// </summary>
    long queuedTailSampleTime;
    bool queuedTailKnown;
    /// <summary>
    /// Their difference is the number of buffers still in flight, and segment callbacks wait on
    /// consumedBuffers reaching a buffer number.
    /// </summary>
    long scheduledBuffers;
    long consumedBuffers;
    bool observingWords;
    /// <summary>
    /// Word callbacks already taken from the markers but still running outside the lock; draining
    /// waits for this to return to 0.
    /// </summary>
    int deliveringWords;
    bool drainedReported;
    bool ended;
    bool stopped;
    bool started;
    bool paused;
    internal BufferedPcmPlayer(
        int sampleRate,
        float rate,
        Action started,
        Action drained,
        PcmNativeExecutor executor,
        Func<IPcmNativeOutput> createOutput,
        bool usePlaybackReserve = false)
    {
        this.executor = executor;
        this.usePlaybackReserve = usePlaybackReserve;
        startFrames = Math.Max(1, (int)(sampleRate * 0.12));
        maximumFrames = Math.Max(startFrames, (int)(sampleRate * RefillPlaybackSeconds));
        this.sampleRate = sampleRate;
        Started = started;
        Drained = drained;
        playerRate = rate;
        // Creation runs asynchronously on the executor, so the constructor returns before output
        // has been assigned.
        PcmNativeExecutor.Observe(executor.Run("create", () => output = createOutput(), cancellation.Token, false));
    }

    /// <summary>
    /// Runs an action on the executor and blocks until it finishes. Returns false when the player's
    /// token is cancelled, as after Stop; any other failure is logged, stops the player and is
    /// rethrown to the caller.
    /// </summary>
    bool Invoke(string name, Action action)
    {
        try
        {
            executor.Run(name, action, cancellation.Token, false).WaitAsync(cancellation.Token).GetAwaiter().GetResult();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException(
                "BufferedPcmPlayer.cleanup.failed",
                error);
            Stop();
            throw;
        }
    }
    /// <summary>
    /// Fire-and-forget form of Invoke: the caller does not wait, and the task is handed to
    /// PcmNativeExecutor.Observe.
    /// </summary>
    void Post(string name, Action action)
    {
        PcmNativeExecutor.Observe(
            executor.Run(name, action, cancellation.Token, false));
    }
    /// <summary>
    /// Task of the executor work that stops and disposes the output; it stays completed until Stop
    /// replaces it.
    /// </summary>
    public Task Retirement
    {
        get { lock (gate) return retirement; }
    }
    internal CancellationToken Stopping => cancellation.Token;
    public event Action<string>? Failed { add { } remove { } }
    public bool Append(float[] samples) =>
        Append(samples, new PcmStreamingDiagnostics(0, new PlaybackToken(0, 0)));
    /// <summary>
    /// Pins the caller's array only for the duration of the call; AppendCore copies the samples
    /// into a new array before scheduling, so the pin can be released on return.
    /// </summary>
    internal bool Append(
        float[] samples,
        PcmStreamingDiagnostics diagnostics)
    {
        var handle = GCHandle.Alloc(
            samples, GCHandleType.Pinned);
        try
        {
            return Append(
                handle.AddrOfPinnedObject(),
                samples.Length,
                diagnostics);
        }
        finally
        {
            handle.Free();
        }
    }
    /// <summary>
    /// Hands the array itself to the output without copying, so the caller must not change it
    /// afterwards. An empty array is a no-op that reports success.
    /// </summary>
    internal bool AppendOwned(
        float[] samples,
        PcmStreamingDiagnostics diagnostics,
        bool isSpeech = true)
    {
        ArgumentNullException.ThrowIfNull(samples);
        return samples.Length == 0 ||
            AppendCore(nint.Zero, samples.Length, diagnostics, isSpeech, samples);
    }
    public bool AppendSilence(double seconds) =>
        AppendSilence(
            seconds,
            new PcmStreamingDiagnostics(0, new PlaybackToken(0, 0)));
    Action Started { get; }
    Action Drained { get; }
    public bool IsPlaying
    {
        get { lock (gate) return started && !paused && !stopped; }
    }
    public bool HasStarted
    {
        get { lock (gate) return started; }
    }
    public float Rate
    {
        set
        {
            var requestedRate = value;
            // The setter returns before the native rate changes; playerRate keeps the old value
            // until the executor runs this action.
            Post("rate", () =>
            {
                output!.SetRate(requestedRate);
                lock (gate)
                {
                    // The player rate changes only after the native output accepted it; the
                    // pulse lets waiting producers recompute their limits with it.
                    Volatile.Write(
                        ref playerRate,
                        requestedRate);
                    Monitor.PulseAll(gate);
                }
            });
        }
    }
    /// <summary>
    /// Reports 0 whenever the reserve is unknown.
    /// </summary>
    public double BufferedPlaybackSeconds =>
        AdaptiveReserveSeconds ?? 0;
    /// <summary>
    /// Blocks until the executor answers. Null when stopped, cancelled, or after start when the
    /// tail or playhead is unknown. Before start it is the queued PCM divided by rate; afterwards
    /// it is tail sample time minus native frame, capped by queuedFrames in data-consumed mode.
    /// Example: tail 48000 and frame 24000 at 24000 Hz and rate 2.0 give 0.5 s.
    /// </summary>
    public double? AdaptiveReserveSeconds
    {
        get
        {
            double? result = null;
            Invoke("playhead", () =>
            {
                var hasFrame = output!.TryGetFrame(
                    out var frame);
                lock (gate)
                {
                    if (stopped)
                    {
                        return;
                    }
                    if (!started)
                    {
                        result =
                            queuedFrames /
                            (double)sampleRate /
                            Volatile.Read(ref playerRate);
                        return;
                    }
                    if (queuedTailKnown && hasFrame)
                    {
                        var remaining = Math.Max(
                            queuedTailSampleTime - frame,
                            0L);
                        if (!usePlaybackReserve)
                        {
                            remaining = Math.Min(
                                remaining,
                                queuedFrames);
                        }
                        result = remaining /
                            (double)sampleRate /
                            Volatile.Read(ref playerRate);
                    }
                }
            });
            return result;
        }
    }
    string QueueDetail() =>
        FormattableString.Invariant(
            $"queuedFrames={queuedFrames};queuedPcmSeconds={queuedFrames / (double)sampleRate:F3};queuedEstimatedPlaybackSeconds={queuedFrames / (double)sampleRate / Math.Max(Volatile.Read(ref playerRate), 0.001f):F3};limitPcmSeconds={maximumFrames / (double)sampleRate:F3};sampleRate={sampleRate};playerRate={Volatile.Read(ref playerRate):F3};started={started};paused={paused};ended={ended};stopped={stopped};basis={(usePlaybackReserve ? "render-clock" : "data-consumed")}");
    public string DiagnosticSnapshot()
    {
        lock (gate) return QueueDetail();
    }
    /// <summary>
    /// True when the queue is at or over the limit, except when exactly one buffer is in flight and
    /// the new one fits: queuedFrames only drops when a whole buffer is consumed, so waiting then
    /// would leave nothing queued behind the buffer now playing.
    /// </summary>
    bool MustWaitForCapacity(int incomingFrames) =>
        queuedFrames >= maximumFrames &&
        (scheduledBuffers - consumedBuffers != 1 || incomingFrames > maximumFrames);
    /// <summary>
    /// Render-clock wait, used when usePlaybackReserve is set. Returns true to go on appending,
    /// false once stopped, and throws TimeoutException when the deadline passes.
    /// </summary>
    bool WaitForPlaybackCapacity(
        int incomingFrames,
        PcmStreamingDiagnostics diagnostics)
    {
        var waitStarted = 0L;
        var timeoutSeconds = 0.0;
        while (true)
        {
            lock (gate)
            {
                // This shortcut applies only on the first pass, so a wait that has begun always
                // ends through the branch below that records its length.
                if (waitStarted == 0 &&
                    (stopped ||
                     (!started && queuedFrames < maximumFrames) ||
                     (scheduledBuffers - consumedBuffers == 1 &&
                      incomingFrames <= maximumFrames)))
                {
                    return !stopped;
                }
            }
            // Read outside the lock because it blocks on an executor action that itself takes
            // gate.
            var renderReserve = AdaptiveReserveSeconds;
            lock (gate)
            {
                // With a live reserve the producer waits while more than 1.5 s is still to be
                // heard; while paused or without a clock it falls back to the frame count.
                var correctionNeeded =
                    renderReserve is { } actualReserve && !paused
                        ? actualReserve > RefillPlaybackSeconds
                        : MustWaitForCapacity(incomingFrames);
                var mustWait =
                    !stopped &&
                    correctionNeeded &&
                    !(scheduledBuffers - consumedBuffers == 1 &&
                      incomingFrames <= maximumFrames);
                if (stopped || !mustWait)
                {
                    if (waitStarted != 0)
                    {
                        diagnostics.QueueWait(Stopwatch.GetTimestamp() - waitStarted);
                    }
                    return !stopped;
                }
                if (waitStarted == 0 || paused)
                {
                    waitStarted = waitStarted == 0 ? Stopwatch.GetTimestamp() : waitStarted;
                    // The limit grows with the queued audio at the current rate, floored at 0.1:
                    // 36000 frames at 24000 Hz and rate 1.0 give 16.5 s. While paused the deadline
                    // keeps moving on, so the whole limit counts from the resume.
                    timeoutSeconds = Stopwatch.GetElapsedTime(waitStarted).TotalSeconds +
                        15 + queuedFrames / (double)sampleRate /
                        Math.Max(playerRate, 0.1f);
                }
                var remaining = timeoutSeconds -
                    Stopwatch.GetElapsedTime(waitStarted).TotalSeconds;
                if (remaining <= 0)
                {
                    throw new TimeoutException(UiText.AudioFailed);
                }
                // Sleeps roughly until the surplus over 1.5 s has played, kept between 20 ms and
                // 0.5 s: a 1.8 s reserve sleeps 0.3 s. A pulse ends the sleep early.
                var pollSeconds =
                    renderReserve is { } reserve && !paused
                        ? Math.Clamp(
                            reserve - RefillPlaybackSeconds,
                            0.02,
                            0.5)
                        : 0.25;
                Monitor.Wait(
                    gate,
                    TimeSpan.FromSeconds(Math.Min(remaining, pollSeconds)));
            }
        }
    }
    public bool Append(
        nint samples,
        int count,
        PcmStreamingDiagnostics diagnostics,
        bool isSpeech = true)
    {
        // A null pointer or a non-positive count is treated as nothing to play and reports
        // success.
        if (samples == 0 || count <= 0)
        {
            return true;
        }
        return AppendCore(samples, count, diagnostics, isSpeech, owned: null);
    }
    bool AppendCore(
        nint samples,
        int count,
        PcmStreamingDiagnostics diagnostics,
        bool isSpeech,
        float[]? owned)
    {
        // In render-clock mode the wait happens before taking the lock; in data-consumed mode the
        // loop below waits on the monitor instead.
        if (usePlaybackReserve && !WaitForPlaybackCapacity(count, diagnostics))
        {
            return false;
        }
        long starvedAt;
        long bufferNumber;
        lock (gate)
        {
            var waitStarted = !usePlaybackReserve && !stopped && MustWaitForCapacity(count)
                ? Stopwatch.GetTimestamp()
                : 0L;
            while (!usePlaybackReserve && !stopped && MustWaitForCapacity(count))
            {
                var timeout = TimeSpan.FromSeconds(
                    15 + queuedFrames / (double)sampleRate /
                    Math.Max(Volatile.Read(ref playerRate), 0.1f));
                // A timed-out wait fails only if the queue is still full and the player has neither
                // stopped nor paused; a paused player consumes nothing, and Resume pulses the gate.
                if (!Monitor.Wait(gate, timeout) && !stopped && !paused && MustWaitForCapacity(count))
                {
                    throw new TimeoutException(UiText.AudioFailed);
                }
            }
            if (waitStarted != 0)
            {
                diagnostics.QueueWait(Stopwatch.GetTimestamp() - waitStarted);
            }
            if (stopped)
            {
                return false;
            }
            // Frames and a buffer number are reserved before scheduling, so other producers see
            // the new load at once and buffer numbers follow the order in which appends take the
            // lock.
            starvedAt = queueEmptyAt;
            queueEmptyAt = 0;
            queuedFrames += count;
            scheduledBuffers = bufferNumber = scheduledBuffers + 1;
        }
        // Samples are copied here while the caller's memory is still valid; the copy is what the
        // output holds.
        var copy = owned ?? new float[count];
        if (owned is null)
        {
            Marshal.Copy(samples, copy, 0, count);
        }
        // Callbacks the word markers could not place; they run after the executor action, outside
        // both the executor and the lock.
        Action[] unplaced = [];
        if (!Invoke("schedule", () =>
        {
            var hasFrame = output!.TryGetFrame(out var frame);
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
                if (!started && !queuedTailKnown)
                {
                    // Before playback starts, the queued audio begins at
                    // the first native playhead.
                    queuedTailSampleTime = 0;
                    queuedTailKnown = true;
                }
                else if (started && hasFrame)
                {
                    // Refills may happen while audio is already
                    // playing. Their native consumption begins at this
                    // clock; take the later clock when scheduling
                    // happened to be slower.
                    queuedTailSampleTime = Math.Max(
                        queuedTailKnown ? queuedTailSampleTime : 0,
                        frame);
                    queuedTailKnown = true;
                }
                else if (started)
                {
                    // Without a fresh playhead, never synthesize a
                    // position from stale continuity.
                    queuedTailKnown = false;
                }
                // Pending word markers are bound to the sample time at which this buffer begins,
                // or to null when no reliable time is known.
                unplaced = wordMarkers.BindNextAudio(
                    queuedTailKnown ? queuedTailSampleTime : null);
                if (queuedTailKnown)
                {
                    queuedTailSampleTime += count;
                }
            }
            // The consumption callback returns this buffer's frames and buffer number to the
            // counters.
            output!.Schedule(copy, () =>
                Consumed(count, bufferNumber, diagnostics, isSpeech));
            // Auto-start check: playback begins here once at least startFrames are queued.
            StartOnExecutor(false);
        }))
        {
            // False means the player's token was cancelled; Stop has already reset the reserved
            // frames.
            return false;
        }
        foreach (var callback in unplaced)
        {
            callback();
        }
        string? queueDetail = null;
        // Queue details are built only for a refill after starvation or for a first speech buffer
        // that needs them.
        if (starvedAt != 0 || (isSpeech && diagnostics.NeedsFirstBufferDetail))
        {
            lock (gate) queueDetail = QueueDetail();
        }
        diagnostics.BufferScheduled(
            count,
            isSpeech,
            queueDetail is null
                ? null
                : $"buffer={bufferNumber};{queueDetail}");
        if (starvedAt != 0)
        {
            diagnostics.Write(
                "queue.refill",
                FormattableString.Invariant(
                    $"kind={(isSpeech ? "speech" : "silence")};buffer={bufferNumber};emptyToScheduleMs={Stopwatch.GetElapsedTime(starvedAt).TotalMilliseconds:F3};{queueDetail}"));
        }
        // Reports whether the player is still live after scheduling.
        lock (gate) return !stopped;
    }
    /// <summary>
    /// Silence is built by PcmSilence with maximumFrames passed in, and each array it produces is
    /// appended as owned non-speech audio, so it skips the copy and the first-speech-buffer detail.
    /// </summary>
    public bool AppendSilence(
        double seconds,
        PcmStreamingDiagnostics diagnostics) =>
        PcmSilence.Append(
            seconds,
            sampleRate,
            maximumFrames,
            silence => AppendOwned(
                silence,
                diagnostics,
                isSpeech: false));
    /// <summary>
    /// Runs on the executor. Needs a nonzero queue and, unless forced, at least startFrames;
    /// forcing lets a clip shorter than 0.12 s start. started is set only after the native Start
    /// returns and only if Stop did not intervene, and Started is raised outside the lock.
    /// </summary>
    void StartOnExecutor(bool force)
    {
        if (executor.IsFaulted)
        {
            return;
        }
        lock (gate)
        {
            if (stopped || started ||
                (!force && queuedFrames < startFrames) ||
                queuedFrames == 0)
            {
                return;
            }
        }
        output!.Start();
        lock (gate)
        {
            if (stopped) return;
            started = true;
        }
        Started();
    }
    /// <summary>
    /// Returns whether playback is running after the attempt; it is false as well when the executor
    /// call was cancelled.
    /// </summary>
    public bool TryStart(bool force)
    {
        if (!Invoke("start", () => StartOnExecutor(force)))
        {
            return false;
        }
        lock (gate) return started && !stopped;
    }
    /// <summary>
    /// paused is set at once so waiting producers stop timing out and reevaluate; the native pause
    /// is only posted.
    /// </summary>
    public void Pause()
    {
        lock (gate)
        {
            if (!started || stopped) return;
            paused = true;
            Monitor.PulseAll(gate);
        }
        Post("pause", () => output!.Pause());
    }
    /// <summary>
    /// paused is cleared only after the native Play has run. Returns true once the request is
    /// posted, false when there is nothing to resume.
    /// </summary>
    public bool Resume()
    {
        lock (gate)
        {
            if (!started || !paused || stopped) return false;
        }
        Post("resume", () =>
        {
            output!.Play();
            lock (gate)
            {
                if (!stopped)
                {
                    paused = false;
                    Monitor.PulseAll(gate);
                }
            }
        });
        return true;
    }
    public void MarkSegmentConsumed(Action callback) =>
        MarkBufferConsumed(null, callback);
    /// <summary>
    /// Runs callback once consumedBuffers reaches target, which defaults to the last buffer
    /// scheduled so far. If already reached, it runs at once on the caller's thread outside the
    /// lock; registrations after Stop, and pending ones cleared by Stop, never run.
    /// </summary>
    void MarkBufferConsumed(long? target, Action callback)
    {
        var invoke = false;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            var requiredBuffer = target ?? scheduledBuffers;
            if (consumedBuffers >= requiredBuffer)
            {
                invoke = true;
            }
            else
            {
                segmentBoundaries.Add((requiredBuffer, callback));
            }
        }
        if (invoke)
        {
            callback();
        }
    }
    public void MarkWordBoundary(Action callback) =>
        MarkWordBoundary(callback, fallback: null);
    public void MarkTextBoundary(Action callback) =>
        MarkTextBoundary(callback, callback);
    /// <summary>
    /// nextBuffer is the number the next append will take; the fallback waits until that buffer is
    /// consumed and then runs unavailable.
    /// </summary>
    internal void MarkTextBoundary(Action callback, Action unavailable)
    {
        long nextBuffer;
        lock (gate)
        {
            nextBuffer = scheduledBuffers + 1;
        }
        MarkWordBoundary(callback, () =>
            MarkBufferConsumed(nextBuffer, unavailable));
    }
    /// <summary>
    /// Queues the marker and starts the polling loop unless one is running; observingWords is
    /// checked here under the same lock the loop clears it under, so a new marker is never left
    /// without a poller.
    /// </summary>
    void MarkWordBoundary(Action callback, Action? fallback)
    {
        lock (gate)
        {
            if (stopped) return;
            wordMarkers.BeforeNextAudio(callback, fallback);
            if (observingWords) return;
            observingWords = true;
        }
        PcmNativeExecutor.Observe(ObserveWordsAsync());
    }
    /// <summary>
    /// Pending markers block draining, so clearing them may complete a Finish that was waiting.
    /// </summary>
    internal void ClearWordBoundaries()
    {
        var drained = false;
        lock (gate)
        {
            wordMarkers.Clear();
            drained = TryDrainLocked();
        }
        if (drained) Drained();
    }
    /// <summary>
    /// Each tick releases word callbacks whose sample time the native playhead has passed. The loop
    /// ends when stopped, cancelled or out of markers, and idles while paused, not started or with
    /// no marker bound to audio.
    /// </summary>
    async Task ObserveWordsAsync()
    {
        // Polling the playhead every 30 ms keeps word timing close to the
        // audible playback without taking too many cycles from synthesis
        // and the interface.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(30));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false))
            {
                lock (gate)
                {
                    if (stopped || !wordMarkers.HasAny)
                    {
                        observingWords = false;
                        return;
                    }
                    if (paused || !started || !wordMarkers.HasScheduled)
                    {
                        continue;
                    }
                }
                Action[] dueBoundaries = [];
                if (!Invoke("word-playhead", () =>
                {
                    if (!output!.TryGetFrame(out var frame))
                    {
                        // Some devices briefly expose a running output
                        // without a presentation clock.
                        lock (gate)
                        {
                            if (!stopped && !paused)
                            {
                                dueBoundaries = wordMarkers.OmitUnreliable();
                                // Counted before the lock is released so TryDrainLocked cannot
                                // report drained while these callbacks are still to run.
                                deliveringWords += dueBoundaries.Length;
                            }
                        }
                        return;
                    }
                    lock (gate)
                    {
                        if (!stopped && !paused)
                        {
                            dueBoundaries = wordMarkers.Advance(frame);
                            deliveringWords += dueBoundaries.Length;
                        }
                    }
                }))
                {
                    return;
                }
                try
                {
                    foreach (var boundary in dueBoundaries) boundary();
                }
                finally
                {
                    // Decremented even when a callback throws; otherwise drain could never be
                    // reported.
                    lock (gate) deliveringWords -= dueBoundaries.Length;
                }
                bool drained;
                lock (gate)
                {
                    drained = TryDrainLocked();
                }
                if (drained) Drained();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// Declares that no more audio will come; Drained fires here, or later from Consumed or the
    /// word loop once everything has played.
    /// </summary>
    public void Finish()
    {
        var drained = false;
        lock (gate)
        {
            ended = true;
            drained = TryDrainLocked();
        }
        if (drained) Drained();
    }
    /// <summary>
    /// Caller holds gate. Returns true at most once per player, and never after Stop, when input
    /// has ended, every frame was consumed and no word marker is pending or being delivered.
    /// </summary>
    bool TryDrainLocked()
    {
        if (!ended || stopped || drainedReported || queuedFrames != 0 ||
            wordMarkers.HasAny || deliveringWords != 0)
        {
            return false;
        }
        drainedReported = true;
        return true;
    }
    /// <summary>
    /// Repeated calls do nothing. Resets the counters, drops pending segment callbacks without
    /// running them, clears word markers, wakes blocked producers so they return false, and cancels
    /// the token used by pending executor actions and the word loop. Retirement gets the default
    /// token so this cancellation does not skip it.
    /// </summary>
    public void Stop()
    {
        lock (gate)
        {
            if (stopped) return;
            stopped = true;
            queuedFrames = 0;
            queueEmptyAt = 0;
            queuedTailKnown = false;
            queuedTailSampleTime = 0;
            segmentBoundaries.Clear();
            wordMarkers.Clear();
            Monitor.PulseAll(gate);
            cancellation.Cancel();
            retirement = executor.Run("retire", () =>
            {
                output?.Stop();
                output?.Dispose();
                output = null;
            }, default, true);
        }
        PcmNativeExecutor.Observe(retirement);
    }
    /// <summary>
    /// Completion callback handed to output.Schedule for each buffer.
    /// </summary>
    void Consumed(
        int count,
        long bufferNumber,
        PcmStreamingDiagnostics diagnostics,
        bool isSpeech)
    {
        var drained = false;
        List<Action>? boundaries = null;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }
            queuedFrames = Math.Max(0, queuedFrames - count);
            // consumedBuffers only moves forward, so a callback for a lower buffer number cannot
            // lower it.
            consumedBuffers = Math.Max(consumedBuffers, bufferNumber);
            // Walks backwards so RemoveAt does not shift entries not yet visited; the Reverse
            // below restores registration order.
            for (var index = segmentBoundaries.Count - 1; index >= 0; index--)
            {
                if (segmentBoundaries[index].Buffer <= consumedBuffers)
                {
                    (boundaries ??= []).Add(segmentBoundaries[index].Callback);
                    segmentBoundaries.RemoveAt(index);
                }
            }
            boundaries?.Reverse();
            drained = TryDrainLocked();
            // Marks starvation: the queue emptied while playing, unpaused and before Finish. The
            // first empty time is kept until the next append clears it.
            if (queuedFrames == 0 && started && !paused && !ended && !stopped &&
                queueEmptyAt == 0)
            {
                queueEmptyAt = Stopwatch.GetTimestamp();
                diagnostics.Write(
                    "queue.empty",
                    $"kind={(isSpeech ? "speech" : "silence")};buffer={bufferNumber};{QueueDetail()}");
            }
            // Wakes producers blocked on capacity.
            Monitor.PulseAll(gate);
        }
        if (boundaries is not null)
        {
            foreach (var boundary in boundaries) boundary();
        }
        if (drained) Drained();
    }
    /// <summary>
    /// Same as Stop; Retirement reports when the output has actually been released.
    /// </summary>
    public void Dispose() => Stop();
}
