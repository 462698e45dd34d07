using System.Threading;

namespace LanriRix.Maui;

/// <summary>
/// Serializes the supplied PCM operations in FIFO order, one at a time, each guarded
/// by a watchdog timeout.
/// </summary>
/// <remarks>
/// The constructor timeout defaults to 5 seconds. At most 64 non-cleanup work items may
/// be queued; overflow faults the executor. A non-cleanup item canceled before it starts
/// completes as canceled without running. Cancellation after start completes the caller's
/// task with the cancellation token, but the body still runs to its end. Watchdog/body
/// exceptions complete the caller, raise Failed once, and make every queued and later
/// non-cleanup task fault with the same first exception so its body never executes.
/// Cleanup items are still accepted and run after a failure.
/// </remarks>
sealed class PcmNativeExecutor(TimeSpan? timeout = null)
{
    sealed record Work(
        string Name,
        Action Body,
        CancellationToken Cancellation,
        bool Cleanup,
        TaskCompletionSource Completion);

    readonly object gate = new();
    readonly Queue<Work> queue = new();
    readonly TimeSpan timeout = timeout ?? TimeSpan.FromSeconds(5);
    bool running;
    Exception? failure;

    /// <summary>
    /// Raised once on the thread pool, outside the executor lock, after the first failure
    /// caused by a body exception, a watchdog timeout or a full queue. External
    /// cancellation does not raise it.
    /// </summary>
    internal event Action<Exception>? Failed;
    /// <summary>True after a non-cancellation failure has faulted the executor.</summary>
    internal bool IsFaulted
    {
        get { lock (gate) return failure is not null; }
    }

    internal Task Run(
        string name,
        Action body,
        CancellationToken cancellation = default,
        bool cleanup = false)
    {
        var work = new Work(
            name,
            body,
            cancellation,
            cleanup,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (gate)
        {
            // Cleanup items skip the failure, cancellation and capacity checks below.
            if (!cleanup && failure is not null)
                return Task.FromException(failure);
            if (!cleanup && cancellation.IsCancellationRequested)
                return Task.FromCanceled(cancellation);
            // The limit counts every queued item, cleanup included, but refuses only non-cleanup
            // work. A refusal also faults the executor.
            if (!cleanup && queue.Count >= 64)
            {
                var full = new InvalidOperationException("Coda comandi audio piena.");
                Fail(full);
                return Task.FromException(full);
            }
            queue.Enqueue(work);
            // Only one Drain runs at a time. Drain clears running under this same lock once the
            // queue is empty, so each enqueued item is either taken by the current loop or starts
            // a new one.
            if (running)
                return work.Completion.Task;
            running = true;
        }
        // Bodies run on the thread pool, never on the caller's thread.
        _ = Task.Run(Drain);
        return work.Completion.Task;
    }

    void Fail(Exception error)
    {
        Action<Exception>? notify;
        PlaybackLog.WriteException("pcm.executor.failed", error);
        lock (gate)
        {
            if (failure is not null)
                return;
            failure = error;
            // Non-cleanup items fault. Cleanup items are put back in their original order so they
            // still run.
            var cleanup = new Queue<Work>();
            while (queue.TryDequeue(out var queued))
            {
                if (queued.Cleanup)
                    cleanup.Enqueue(queued);
                else
                    queued.Completion.TrySetException(error);
            }
            while (cleanup.TryDequeue(out var queued))
                queue.Enqueue(queued);
            notify = Failed;
        }
        // Handlers are invoked outside the lock and on the thread pool, so they never hold up the
        // draining thread.
        if (notify is not null)
            ThreadPool.QueueUserWorkItem(_ => notify(error));
    }

    void Drain()
    {
        while (true)
        {
            Work work;
            lock (gate)
            {
                if (!queue.TryDequeue(out work!))
                {
                    running = false;
                    return;
                }
            }
            // Cleanup items ignore cancellation and always run.
            if (!work.Cleanup && work.Cancellation.IsCancellationRequested)
            {
                work.Completion.TrySetCanceled(work.Cancellation);
                continue;
            }
            using var registration = work.Cancellation.Register(() =>
                work.Completion.TrySetCanceled(work.Cancellation));
            // The timer and the body race on this flag, and whichever sets it first decides the
            // outcome. A timeout faults the executor while the body keeps running. The body's late
            // result or exception then finds Completion already set and Fail already recorded.
            int finished = 0;
            using var watchdog = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref finished, 1) != 0)
                    return;
                var timedOut = new TimeoutException(
                    $"Operazione audio '{work.Name}' oltre {timeout.TotalSeconds:0.###} secondi.");
                work.Completion.TrySetException(timedOut);
                Fail(timedOut);
            }, null, timeout, Timeout.InfiniteTimeSpan);
            try
            {
                work.Body();
                Interlocked.Exchange(ref finished, 1);
                work.Completion.TrySetResult();
            }
            catch (Exception error)
            {
                PlaybackLog.WriteException("PcmNativeExecutor.caught", error);
                Interlocked.Exchange(ref finished, 1);
                work.Completion.TrySetException(error);
                Fail(error);
            }
        }
    }

    /// <summary>
    /// Because this is async void, every fault must be caught here. Cancellation is swallowed
    /// without logging.
    /// </summary>
    internal static async void Observe(
        Task operation,
        Action<Exception>? failed = null)
    {
        try { await operation.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            PlaybackLog.WriteException("PcmNativeExecutor.caught", error);
            failed?.Invoke(error);
        }
    }
}
