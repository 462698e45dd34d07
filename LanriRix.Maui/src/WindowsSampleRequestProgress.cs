using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRix.Maui;

/// <summary>
/// Reports cancellable queue waits at a fixed cadence so the caller can
/// update its already-open progress surface.
/// </summary>
internal static class WindowsSampleRequestProgress
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

    internal static async Task AcquireAsync(
        SemaphoreSlim slot,
        Action report,
        TimeSpan? interval = null)
    {
        TimeSpan cadence = Cadence(interval);
        // WaitAsync with a timeout returns false on each elapsed interval, so report runs once per
        // cadence until the slot is acquired.
        while (!await slot.WaitAsync(cadence).ConfigureAwait(false))
            report();
    }

    internal static async Task WaitAsync(
        Task available,
        Action report,
        TimeSpan? interval = null)
    {
        TimeSpan cadence = Cadence(interval);
        // Reporting once before the first delay lets the caller update its progress without
        // waiting a whole interval.
        if (!available.IsCompleted)
            report();
        while (!available.IsCompleted)
        {
            // WhenAny observes the demand task without cancelling or consuming it.
            await Task.WhenAny(available, Task.Delay(cadence))
                .ConfigureAwait(false);
            if (!available.IsCompleted)
                report();
        }

        // Awaiting the finished task passes on its exception or cancellation to the caller.
        await available.ConfigureAwait(false);
    }

    private static TimeSpan Cadence(TimeSpan? value)
    {
        TimeSpan cadence = value ?? Interval;
        // A zero or negative cadence would make the loops report without pausing, so it is
        // rejected.
        if (cadence <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(value));
        return cadence;
    }
}
