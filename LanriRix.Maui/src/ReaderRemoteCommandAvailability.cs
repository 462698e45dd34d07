/*
 * Derives which remote commands are on: play needs a readable paragraph and no playback running,
 * pause needs playback running, and toggle needs only a readable paragraph.
 */
namespace LanriRix.Maui;

public readonly record struct ReaderRemoteCommandAvailability(
    bool PlayEnabled,
    bool PauseEnabled,
    bool ToggleEnabled)
{
    public static ReaderRemoteCommandAvailability For(bool hasReadableParagraph, bool isPlaying)
        => new(
            PlayEnabled: hasReadableParagraph && !isPlaying,
            PauseEnabled: isPlaying,
            ToggleEnabled: hasReadableParagraph);
}
