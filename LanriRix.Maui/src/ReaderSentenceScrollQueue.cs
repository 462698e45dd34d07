/*
 * Coalesces scroll requests: while one dispatch is pending, later calls only replace the action,
 * so just the newest one runs.
 */
namespace LanriRix.Maui;

public sealed class ReaderSentenceScrollQueue
{
    bool queued;
    Action? latest;

    public void Request(Func<Action, bool> dispatch, Action present)
    {
        latest = present;
        if (queued) return;
        queued = true;
        if (dispatch(() =>
        {
            queued = false;
            var action = latest; latest = null; action?.Invoke();
        })) return;
        // Dispatch refused, so the state is cleared and the next request retries.
        queued = false;
        latest = null;
    }
}
