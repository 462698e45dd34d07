/*
 * Only the playing and paused states count as continuing playback.
 */
namespace LanriRix.Maui;

public static class ReaderNavigationPolicy
{
    public static bool ContinuesPlayback(ReaderPlaybackState state) =>
        state is ReaderPlaybackState.Playing or ReaderPlaybackState.Paused;
}
