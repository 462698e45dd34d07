namespace LanriRix.Maui;

/// <summary>
/// Word and text boundaries waiting for their audio: a marker is first pending, is bound to the
/// frame where the next scheduled buffer starts, and is due once the playhead reaches that frame.
/// A marker that can't be placed on the clock gives its fallback instead, or nothing when it has
/// none. Not thread-safe: the player calls it under its own lock.
/// </summary>
sealed class PcmWordMarkers
{
    readonly List<(Action Callback, Action? Fallback)> pending = [];
    readonly Queue<(long Frame, Action Callback, Action? Fallback)> scheduled = new();

    public bool HasAny => pending.Count > 0 || scheduled.Count > 0;

    public bool HasScheduled => scheduled.Count > 0;

    public void BeforeNextAudio(Action callback, Action? fallback) => pending.Add((callback, fallback));

    /// <summary>
    /// Binds the pending markers to the frame the next buffer starts at. With no known frame they
    /// can't be timed, and their fallbacks are returned for the caller to run.
    /// </summary>
    public Action[] BindNextAudio(long? startFrame)
    {
        if (pending.Count == 0) return [];
        Action[] unplaced = [];
        if (startFrame is { } frame)
            foreach (var (callback, fallback) in pending) scheduled.Enqueue((frame, callback, fallback));
        else
            unplaced = Fallbacks(pending);
        pending.Clear();
        return unplaced;
    }

    /// <summary>Takes the scheduled markers the playhead has reached, in order.</summary>
    public Action[] Advance(long playheadFrame)
    {
        var due = new List<Action>();
        while (scheduled.TryPeek(out var marker) && marker.Frame <= playheadFrame)
            due.Add(scheduled.Dequeue().Callback);
        return [.. due];
    }

    /// <summary>
    /// Without a playhead the scheduled markers can't be timed: they are dropped and their
    /// fallbacks returned.
    /// </summary>
    public Action[] OmitUnreliable()
    {
        var fallbacks = Fallbacks(scheduled.Select(marker => (marker.Callback, marker.Fallback)));
        scheduled.Clear();
        return fallbacks;
    }

    public void Clear()
    {
        pending.Clear();
        scheduled.Clear();
    }

    static Action[] Fallbacks(IEnumerable<(Action Callback, Action? Fallback)> markers) =>
        markers.Where(marker => marker.Fallback is not null).Select(marker => marker.Fallback!).ToArray();
}
