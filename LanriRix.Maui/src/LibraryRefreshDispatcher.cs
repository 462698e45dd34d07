/*
 * Debounces library refresh requests and runs the reload through the supplied dispatch callback,
 * with at most one reload running at a time. Request increments a shared revision and starts a
 * quiet wait, which is two seconds unless a custom wait is supplied. A newer Request or a Cancel
 * cancels that wait and makes the older revision stale. When a wait ends and its revision is still
 * current, that revision is marked ready and a run is dispatched. If a reload is already running,
 * the running reload dispatches the ready revision when it finishes.
 */
namespace LanriRix.Maui;
internal sealed class LibraryRefreshDispatcher
{
    private readonly Action<Func<Task>> dispatch;
    private readonly Func<Task> reload;
    private readonly Func<CancellationToken, Task>? waitForQuiet;
    private readonly object gate = new();
    private CancellationTokenSource? quiet;
    /// <summary>
    /// readyRevision holds a revision whose quiet wait finished but whose reload has not started
    /// yet; 0 means none.
    /// </summary>
    private long revision, activeRevision, readyRevision;
    private bool running;
    public LibraryRefreshDispatcher(
        Action<Func<Task>> dispatch,
        Func<Task> reload,
        Func<CancellationToken, Task>? waitForQuiet = null)
    {
        this.dispatch = dispatch;
        this.reload = reload;
        this.waitForQuiet = waitForQuiet;
    }
    public bool CanPresent { get { lock (gate) return running && activeRevision == revision; } }

    public void Request()
    {
        CancellationToken token;
        long version;
        lock (gate)
        {
            quiet?.Cancel();
            quiet?.Dispose();
            quiet = new CancellationTokenSource();
            token = quiet.Token;
            version = ++revision;
            readyRevision = 0;
        }
        _ = ScheduleAsync(version, token);
    }

    public void Cancel()
    {
        lock (gate)
        {
            ++revision;
            readyRevision = 0;
            quiet?.Cancel();
            quiet?.Dispose();
            quiet = null;
        }
    }

    private async Task ScheduleAsync(long version, CancellationToken ct)
    {
        try
        {
            await (waitForQuiet?.Invoke(ct) ?? Task.Delay(TimeSpan.FromSeconds(2), ct))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        lock (gate)
        {
            if (version != revision) return;
            readyRevision = version;
            if (running) return;
        }
        dispatch(() => RunAsync(version));
    }
    private async Task RunAsync(long version)
    {
        lock (gate)
        {
            if (version != revision || running) return;
            running = true; activeRevision = version; readyRevision = 0;
        }
        try { await reload(); }
        finally
        {
            long next;
            lock (gate)
            {
                running = false;
                // Re-run only if a wait for the latest revision finished during this reload; for
                // example, revision 3 ran while Request made 4 and its wait ended, so next is 4.
                next = readyRevision == revision ? readyRevision : 0;
            }
            if (next != 0) dispatch(() => RunAsync(next));
        }
    }
}
