/*
 * Tracks one playback session, so each paragraph after the starting one is requested at most once.
 * Invalidate makes every token inactive.
 */
namespace LanriRix.Maui;

/// <summary>Tracks queued segments and requests each following paragraph once.</summary>
public sealed class PcmPlaybackProgress
{
    /// <summary>
    /// Minus one marks no session. With paragraphCount 0, no index passes IsActive.
    /// </summary>
    long sessionId = -1;
    int paragraphCount;
    readonly HashSet<int> queued = [];
    readonly HashSet<int> requested = [];

    public void Begin(PlaybackToken token, int count)
    {
        sessionId = token.SessionId;
        paragraphCount = count;
        queued.Clear();
        requested.Clear();
        requested.Add(token.ParagraphIndex);
    }

    public void Invalidate()
    {
        sessionId = -1;
        paragraphCount = 0;
        queued.Clear();
        requested.Clear();
    }
    public bool IsActive(PlaybackToken token) =>
        token.SessionId == sessionId && token.ParagraphIndex >= 0 && token.ParagraphIndex < paragraphCount;

    public bool SegmentReady(PlaybackToken token, out PlaybackToken next)
    {
        next = default;
        if (!IsActive(token))
            return false;
        queued.Add(token.ParagraphIndex);
        int following = token.ParagraphIndex + 1;
        // With count 3, index 1 yields index 2 the first time only. Index 2 yields nothing,
        // because 3 is not below 3.
        if (following >= paragraphCount || !requested.Add(following))
            return false;
        next = new PlaybackToken(token.SessionId, following);
        return true;
    }
}
