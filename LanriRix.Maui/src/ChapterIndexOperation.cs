/*
 * Runs an async action one at a time, dropping calls that overlap a run in progress and sending
 * errors to a logging step and a caller-supplied handler.
 */
namespace LanriRix.Maui;

public sealed class ChapterIndexOperation
{
    private int running;

    public async Task RunAsync(Func<Task> action, Func<Exception, Task> failure)
    {
        // Atomically moves the flag from 0 to 1, so a second concurrent call returns at once.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            return;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("ChapterIndexOperation.caught", ex, 0, -1, null, "RunAsync");
            await failure(ex);
        }
        finally
        {
            // Cleared in finally, so a throwing failure handler still frees the next run.
            Volatile.Write(ref running, 0);
        }
    }
}
