/*
 * Runs native playback actions one at a time on a single executor and decides when the final
 * cleanup may run. Post and AcquireRequest share the closing flag under one lock. Leases keep a
 * count of requests still in flight. Once Retire has set closing and that count is zero, cleanup
 * is queued exactly once. Retirement then reports how the cleanup ended.
 */
using System.Threading;

namespace LanriRix.Maui;

// Native playback work is serialized on one executor. Retirement stops
// admission, skips queued user work, waits for outstanding requests and then
// runs cleanup as the last item on the executor.
sealed class NativePlaybackLifetime
{
    readonly object gate = new();
    readonly PcmNativeExecutor executor = new();
    readonly TaskCompletionSource retired = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    bool closing;
    bool retirementQueued;
    int requests;
    Action? cleanup;

    internal NativePlaybackLifetime()
    {
        // Forwards executor failures, meaning body exceptions, watchdog timeouts or a full queue,
        // to this object's subscribers.
        executor.Failed += error => Failed?.Invoke(error);
        // Observing the retirement task means a faulted cleanup gets logged instead of going
        // unobserved.
        PcmNativeExecutor.Observe(retired.Task);
    }

    internal event Action<Exception>? Failed;
    internal Task Retirement => retired.Task;

    internal void Post(string name, Action action)
    {
        lock (gate)
        {
            if (closing)
                return;
            PcmNativeExecutor.Observe(executor.Run(name, () =>
            {
                lock (gate)
                {
                    // Retire may set closing after this item was queued, so the flag is read again
                    // under the same lock just before the action runs.
                    if (closing)
                        return;
                }
                action();
            }));
        }
    }

    internal IDisposable? AcquireRequest()
    {
        lock (gate)
        {
            if (closing)
                return null;
            requests++;
            // Callers must dispose the lease, or the count never reaches zero and cleanup never
            // runs.
            return new Lease(this);
        }
    }

    internal void Retire(Action cleanup)
    {
        lock (gate)
        {
            // A repeated Retire is ignored, so the first cleanup given is the one that runs.
            if (closing)
                return;
            closing = true;
            this.cleanup = cleanup;
            QueueRetirement();
        }
    }

    void ReleaseRequest()
    {
        lock (gate)
        {
            requests--;
            QueueRetirement();
        }
    }

    void QueueRetirement()
    {
        if (!closing || requests != 0 || retirementQueued)
            return;
        retirementQueued = true;
        // Passing cleanup: true makes the executor accept this item even after it has faulted.
        _ = CompleteRetirement(
            executor.Run("retire-windows", cleanup!, cleanup: true));
    }

    async Task CompleteRetirement(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
            retired.TrySetResult();
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("NativePlaybackLifetime.caught", error);
            retired.TrySetException(error);
        }
    }

    sealed class Lease(NativePlaybackLifetime owner) : IDisposable
    {
        NativePlaybackLifetime? target = owner;

        public void Dispose()
        {
            // Swapping in null makes Dispose idempotent, so each lease lowers the count at most
            // once.
            Interlocked.Exchange(ref target, null)?.ReleaseRequest();
        }
    }
}
