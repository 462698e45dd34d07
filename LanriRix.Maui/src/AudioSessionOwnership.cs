/*
 * Numbers each audio session activation, so that a release requested for an older activation is
 * ignored once a newer one exists.
 */
namespace LanriRix.Maui;

public sealed class AudioSessionOwnership
{
    private readonly object gate = new();
    private long revision;
    private bool released;
    public static bool ShouldRelease(bool background, ReaderPlaybackState state, bool betweenParagraphs)
        => background && !betweenParagraphs && state is ReaderPlaybackState.Idle or ReaderPlaybackState.Translating or ReaderPlaybackState.Playing;
    public long Activate(Action activate) { lock (gate) { activate(); revision++; released = false; return revision; } }
    public async Task<bool> ReleaseAsync(long owner, Task stopped, Func<Action, Task> dispatch, Action deactivate)
    {
        await stopped.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        var didRelease = false;
        // Deactivation runs only for the current nonzero owner and only once. WaitAsync throws
        // TimeoutException if stopped takes longer than 10 seconds.
        await dispatch(() => { lock (gate) { if (owner == 0 || owner != revision || released) return; deactivate(); released = true; didRelease = true; } }).ConfigureAwait(false);
        return didRelease;
    }
}
