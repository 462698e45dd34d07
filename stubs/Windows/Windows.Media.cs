// Stand-in for the Windows platform API (Windows.Media: system media transport controls), which does not exist off Windows.
using System.Collections.Concurrent;
using Windows.Foundation;

namespace Windows.Media
{
    public enum MediaPlaybackStatus
    {
        Closed = 0,
        Changing = 1,
        Stopped = 2,
        Playing = 3,
        Paused = 4,
    }

    public enum MediaPlaybackType
    {
        Unknown = 0,
        Music = 1,
    }

    public enum SystemMediaTransportControlsButton
    {
        Play = 0,
        Pause = 1,
        Next = 6,
        Previous = 7,
    }

    public sealed class SystemMediaTransportControlsButtonPressedEventArgs
    {
        internal SystemMediaTransportControlsButtonPressedEventArgs(SystemMediaTransportControlsButton button) => Button = button;
        public SystemMediaTransportControlsButton Button { get; }
    }

    public sealed class MusicDisplayProperties
    {
        internal MusicDisplayProperties() { }
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        internal SystemMediaTransportControlsDisplayUpdater() { }

        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();

        /// <summary>Stand-in only: how many times Update published the display.</summary>
        public int UpdateCount { get; private set; }

        public void Update() => UpdateCount++;

        public void ClearAll()
        {
            Type = MediaPlaybackType.Unknown;
            MusicProperties.Title = "";
            MusicProperties.Artist = "";
        }
    }

    /// <summary>The system's play/pause/next/previous controls; the host presses them through PressButton.</summary>
    public sealed class SystemMediaTransportControls
    {
        internal SystemMediaTransportControls(bool enabled) => IsEnabled = enabled;

        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new();

        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs>? ButtonPressed;

        /// <summary>
        /// Stand-in only: the user presses a button. As on Windows, only an enabled button of
        /// enabled controls is pressable; returns whether ButtonPressed was raised.
        /// </summary>
        public bool PressButton(SystemMediaTransportControlsButton button)
        {
            bool enabled = IsEnabled && button switch
            {
                SystemMediaTransportControlsButton.Play => IsPlayEnabled,
                SystemMediaTransportControlsButton.Pause => IsPauseEnabled,
                SystemMediaTransportControlsButton.Previous => IsPreviousEnabled,
                SystemMediaTransportControlsButton.Next => IsNextEnabled,
                _ => false,
            };
            if (!enabled) return false;
            ButtonPressed?.Invoke(this, new SystemMediaTransportControlsButtonPressedEventArgs(button));
            return true;
        }
    }

    public static class SystemMediaTransportControlsInterop
    {
        static readonly ConcurrentDictionary<IntPtr, SystemMediaTransportControls> windows = new();

        /// <summary>The one set of controls belonging to a window handle.</summary>
        public static SystemMediaTransportControls GetForWindow(IntPtr appWindow) =>
            windows.GetOrAdd(appWindow, _ => new SystemMediaTransportControls(enabled: false));
    }
}
