namespace LanriRix.Maui;

/// <summary>
/// Nullable SelectedIndex and ScrollIndex let a transition carry no selection or scroll target.
/// </summary>
public readonly record struct ReaderPositionTransition(
    ReaderPositionCause Cause,
    int ParagraphIndex,
    PlaybackToken Token,
    int? SelectedIndex,
    int? ScrollIndex,
    bool StartPlayback,
    long Version);

public readonly record struct ReaderPositionScrollRequest(
    long Version,
    int ParagraphIndex);
