// Stand-in for the MAUI Windows platform: the one UI thread (WinUI's DispatcherQueue), its
// SynchronizationContext, the MAUI dispatcher over it and its timers.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Leggio.Host;

sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    readonly Thread thread;

    public UiThread()
    {
        thread = new Thread(Run) { Name = "UI", IsBackground = true };
        thread.Start();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            try { callback(state); }
            catch (Exception error) { Output.Unhandled(error); }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    /// <summary>
    /// Send runs the callback on the UI thread and blocks until it finishes, or runs it inline when
    /// already there, unlike WinUI's DispatcherQueueSynchronizationContext, which throws
    /// NotSupportedException for Send.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs on the UI thread and waits for the result; exceptions come back to the caller.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { result.SetResult(work()); }
            catch (Exception error) { result.SetException(error); }
        }, null);
        return result.Task.GetAwaiter().GetResult();
    }

    /// <summary>Runs on the UI thread without waiting; the task completes with the result.</summary>
    public Task<T> InvokeAsync<T>(Func<T> work)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { result.SetResult(work()); }
            catch (Exception error) { result.SetException(error); }
        }, null);
        return result.Task;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    /// <summary>
    /// This stub's Dispatch always returns true, unlike MAUI's Windows dispatcher, which returns
    /// the result of DispatcherQueue.TryEnqueue and so gives false once the queue is shutting down.
    /// </summary>
    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    /// <summary>A running timer is held here, as the dispatcher queue holds a running WinUI timer.</summary>
    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        static readonly HashSet<UiTimer> running = new();
        Timer? timer;
        int generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            lock (running) running.Add(this);
            int current = ++generation;
            var interval = Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval;
            timer = new Timer(_ => ui.Dispatch(() => Fire(current)), null, interval,
                IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        void Fire(int current)
        {
            if (!IsRunning || current != generation) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            IsRunning = false;
            generation++;
            timer?.Dispose();
            timer = null;
            lock (running) running.Remove(this);
        }
    }
}
