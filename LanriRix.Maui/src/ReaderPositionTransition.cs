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

/// <summary>Why the reading position moved.</summary>
public enum ReaderPositionCause
{
    None,
    Restore,
    Navigation,
    AnchorNavigation,
    SearchResult,
    Progress,
    UserTapSelection,
    UserDoubleTapSelection,
    Play,
    Pause,
    ResumePause,
    ResumeHistory,
    PcmText,
    PcmConsumed,
    VoiceChange,
    Failed,
    Closed,
}

/// <summary>How a tap on a paragraph is meant: a single tap selects it, a double tap also plays.</summary>
public enum ReaderGestureIntent
{
    Ignore,
    SingleTap,
    DoubleTap,
}
