namespace LanriRix.Maui;

/// <summary>The one action the row invites next, with removal when local data exist.</summary>
public readonly record struct VoiceRowActions(VoiceAction Primary, bool ShowRemove)
{
    public static VoiceRowActions For(bool installed, bool hasFiles, bool failed, bool updateAvailable = false, VoicePerformanceState performance = VoicePerformanceState.NotRequired) =>
        installed && performance == VoicePerformanceState.Checking ? new(VoiceAction.Checking, true) :
        failed ? new(VoiceAction.Retry, hasFiles) : installed && updateAvailable ? new(VoiceAction.Update, true) :
        installed ? new(VoiceAction.Preview, true) : hasFiles ? new(VoiceAction.RemoveIncomplete, false) : new(VoiceAction.Download, false);
    public bool IsChecking => Primary == VoiceAction.Checking;
}

public enum VoiceAction
{
    None,
    Download,
    Preview,
    Update,
    Retry,
    RemoveIncomplete,
    Checking,
}

/// <summary>Whether the device keeps up with a voice.</summary>
public enum VoicePerformanceState
{
    NotRequired,
    Unknown,
    Checking,
    Usable,
    Discouraged,
}
