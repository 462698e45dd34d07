namespace LanriRix.Maui;

/// <summary>
/// Owns the view-local distinction between automatic playback visibility and explicit user navigation.
/// One manual list scroll disables the subsequent automatic centering path unless Play is pressed.
/// </summary>
public sealed class ReaderAutoScrollPolicy
{
    public bool FollowsReading => followReading;

    int? expectedProgrammaticTarget;

    public void ProgrammaticScrollRequested(int paragraphIndex) => expectedProgrammaticTarget = paragraphIndex;

    /// <summary>
    /// A scroll counts as the expected programmatic one if it centers the target or leaves the
    /// target visible. It matches once; later scrolls are not consumed.
    /// </summary>
    public bool TryConsumeProgrammaticScroll(int firstVisibleIndex, int centerIndex, int lastVisibleIndex)
    {
        if (expectedProgrammaticTarget is not { } expected ||
            centerIndex != expected && (expected < firstVisibleIndex || expected > lastVisibleIndex)) return false;
        expectedProgrammaticTarget = null;
        return true;
    }

    /// <summary>
    /// Returns true only on the change from following to not following, and also forgets any
    /// pending programmatic target.
    /// </summary>
    public bool ManualScroll()
    {
        expectedProgrammaticTarget = null;
        if (!followReading) return false;
        followReading = false;
        return true;
    }

    /// <summary>
    /// Only Play and the two resume causes turn following back on.
    /// </summary>
    public void PositionPresented(ReaderPositionTransition transition)
    {
        if (transition.Cause is ReaderPositionCause.Play or ReaderPositionCause.ResumePause or
            ReaderPositionCause.ResumeHistory)
            PlayRequested();
    }

    public void PlayRequested() => followReading = true;
    /// <summary>
    /// Starts out following the reading position.
    /// </summary>
    bool followReading = true;
}
