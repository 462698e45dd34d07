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
        readonly SystemMediaTransportControls owner;

        internal SystemMediaTransportControlsDisplayUpdater(SystemMediaTransportControls owner) => this.owner = owner;

        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();

        /// <summary>Stand-in only: how many times Update published the display.</summary>
        public int UpdateCount { get; private set; }

        /// <summary>Stand-in only: what the system shows, as last published by Update (or cleared by ClearAll).</summary>
        public (MediaPlaybackType Type, string Title, string Artist) Displayed { get; private set; } =
            (MediaPlaybackType.Unknown, "", "");

        public void Update()
        {
            UpdateCount++;
            Displayed = (Type, MusicProperties.Title ?? "", MusicProperties.Artist ?? "");
            owner.OnChanged();
        }

        public void ClearAll()
        {
            Type = MediaPlaybackType.Unknown;
            MusicProperties.Title = "";
            MusicProperties.Artist = "";
            Displayed = (MediaPlaybackType.Unknown, "", "");
            owner.OnChanged();
        }
    }

    /// <summary>
    /// The system's play/pause/next/previous controls. The host presses them through PressButton
    /// (one set of controls) or the static Press (the controls of every window), and reads what
    /// the app shows through ToString, Displayed and the static Changed event.
    /// </summary>
    public sealed class SystemMediaTransportControls
    {
        bool isEnabled;
        MediaPlaybackStatus playbackStatus;
        string? lastShown;

        internal SystemMediaTransportControls(bool enabled)
        {
            isEnabled = enabled;
            DisplayUpdater = new(this);
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                OnChanged();
            }
        }

        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public bool IsNextEnabled { get; set; }

        public MediaPlaybackStatus PlaybackStatus
        {
            get => playbackStatus;
            set
            {
                if (playbackStatus == value) return;
                playbackStatus = value;
                OnChanged();
            }
        }

        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; }

        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs>? ButtonPressed;

        /// <summary>
        /// Stand-in only: raised (on the thread that made the change) when what some controls show
        /// changes: their status, their enabled state or their published display; print the sender.
        /// </summary>
        public static event Action<SystemMediaTransportControls>? Changed;

        /// <summary>Stand-in only: the controls of every window (SystemMediaTransportControlsInterop.GetForWindow).</summary>
        public static IReadOnlyList<SystemMediaTransportControls> ForWindows => SystemMediaTransportControlsInterop.All;

        /// <summary>
        /// Stand-in only: the user presses a button. As on Windows, only an enabled button of
        /// enabled controls is pressable; returns whether ButtonPressed was raised (on the
        /// calling thread, as Windows raises it off the UI thread).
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

        /// <summary>
        /// Stand-in only: a media key pressed on the keyboard, for a host's input line. The name
        /// is play, pause, next, previous (or prev), or playpause (the Play/Pause key: Pause while
        /// the controls show Playing or Changing, otherwise Play); it reaches the controls of
        /// every window. Returns whether some controls raised ButtonPressed; an unknown name
        /// presses nothing.
        /// </summary>
        public static bool Press(string key)
        {
            bool any = false;
            foreach (var controls in ForWindows)
            {
                SystemMediaTransportControlsButton? button = key.Trim().ToLowerInvariant() switch
                {
                    "play" => SystemMediaTransportControlsButton.Play,
                    "pause" => SystemMediaTransportControlsButton.Pause,
                    "next" => SystemMediaTransportControlsButton.Next,
                    "previous" or "prev" => SystemMediaTransportControlsButton.Previous,
                    "playpause" => controls.PlaybackStatus is MediaPlaybackStatus.Playing or MediaPlaybackStatus.Changing
                        ? SystemMediaTransportControlsButton.Pause
                        : SystemMediaTransportControlsButton.Play,
                    _ => null,
                };
                if (button is { } pressed && controls.PressButton(pressed)) any = true;
            }
            return any;
        }

        /// <summary>Stand-in only: one line describing what the controls show, for the host to print.</summary>
        public override string ToString()
        {
            var (type, title, artist) = DisplayUpdater.Displayed;
            var buttons = new List<string>();
            if (IsPlayEnabled) buttons.Add("play");
            if (IsPauseEnabled) buttons.Add("pause");
            if (IsPreviousEnabled) buttons.Add("previous");
            if (IsNextEnabled) buttons.Add("next");
            return $"media controls: {(IsEnabled ? "on" : "off")}, {PlaybackStatus}, {type} \"{title}\" by \"{artist}\"; buttons: {string.Join(" ", buttons)}";
        }

        internal void OnChanged()
        {
            // Only a change of what the controls show is announced.
            string shown = ToString();
            if (Interlocked.Exchange(ref lastShown, shown) != shown) Changed?.Invoke(this);
        }
    }

    public static class SystemMediaTransportControlsInterop
    {
        static readonly ConcurrentDictionary<IntPtr, SystemMediaTransportControls> windows = new();

        /// <summary>The one set of controls belonging to a window handle.</summary>
        public static SystemMediaTransportControls GetForWindow(IntPtr appWindow) =>
            windows.GetOrAdd(appWindow, _ => new SystemMediaTransportControls(enabled: false));

        internal static IReadOnlyList<SystemMediaTransportControls> All => windows.Values.ToArray();
    }
}
