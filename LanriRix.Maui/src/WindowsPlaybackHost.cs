/*
 * Binds one IReaderPlayback at a time to the window's system media transport controls. It mirrors
 * the reader's state into the enabled buttons, the playback status and the title and artist text,
 * and it turns button presses into the static events. Attach disposes the previous attachment,
 * makes the new one current, subscribes it and then pushes its initial state. Each update and each
 * relayed press first checks current under gate, so a replaced attachment goes silent. State
 * changes and presses are marshalled to the MAUI main thread before they act. SetNowPlaying stores
 * the title and author shared by every attachment and refreshes the live one.
 */
using System;
using WindowsMedia = Windows.Media;
using WindowsMediaPlayback = Windows.Media.Playback;

namespace LanriRix.Maui;

/// <summary>
/// Connects the reader's playback to the Windows system media transport
/// controls of the native reader window and relays their button presses.
/// </summary>
internal static class WindowsPlaybackHost
{
    /// <summary>
    /// Guards title, author and current, and it serialises writes to the controls in
    /// UpdateControls.
    /// </summary>
    private static readonly object gate = new();
    private static string? title = "Leggio Voice Reader";
    private static string? author = "";
    /// <summary>
    /// Only this attachment may publish state or raise events; it is null after that attachment is
    /// disposed.
    /// </summary>
    private static Attachment? current;

    /// <summary>
    /// These events are raised on the main thread, and only for presses from the current
    /// attachment.
    /// </summary>
    public static event Action? PlayRequested;

    public static event Action? PauseRequested;

    public static event Action? PreviousRequested;

    public static event Action? NextRequested;

    public static IDisposable Attach(IReaderPlayback playback, IntPtr windowHandle)
    {
        ArgumentNullException.ThrowIfNull(playback);
        if (windowHandle == IntPtr.Zero)
            throw new ArgumentException("A native reader window is required.", nameof(windowHandle));

        // The controls are fetched before current is touched, so a throw here leaves the existing
        // attachment in place.
        var controls = WindowsMedia.SystemMediaTransportControlsInterop.GetForWindow(windowHandle);
        Attachment? previous;
        lock (gate)
        {
            previous = current;
        }
        // While previous is still current, its Dispose disables and clears the controls before the
        // new attachment takes over.
        previous?.Dispose();
        Attachment next = new(playback, controls);
        lock (gate)
        {
            // Next is made current before Subscribe, so callbacks that fire right after
            // subscribing pass the ReferenceEquals check.
            current = next;
        }
        next.Subscribe();
        // Pushes the state at attach time instead of waiting for the first StateChanged.
        UpdateControls(next);
        return next;
    }

    public static void SetNowPlaying(string bookTitle, string? bookAuthor)
    {
        Attachment? attachment;
        lock (gate)
        {
            // The text is stored even when nothing is attached, so the next Attach shows it.
            title = bookTitle;
            author = bookAuthor;
            attachment = current;
        }

        if (attachment != null)
            UpdateControls(attachment);
    }

    public static void Connect(WindowsMediaPlayback.MediaPlayer player)
    {
        // The native shell owns these controls. MediaPlayerElement can update a
        // second manager for the window, so disable its default command handling
        // and duplicate playback status publication.
        player.CommandManager.IsEnabled = false;
        player.SystemMediaTransportControls.IsEnabled = false;
    }

    private static void UpdateControls(Attachment attachment)
    {
        // State is read outside gate; if the attachment was replaced meanwhile, the value is
        // simply dropped below.
        ReaderPlaybackState state = attachment.Playback.State;
        lock (gate)
        {
            // Only the live attachment may publish its lock-screen state.
            if (!ReferenceEquals(current, attachment))
                return;

            WindowsMedia.SystemMediaTransportControls controls = attachment.Controls;
            controls.IsEnabled = true;
            // Play is enabled unless the reader is Preparing or Playing, and Pause only in those
            // two states. For example, Paused enables Play, disables Pause and sets the status to
            // Paused.
            controls.IsPlayEnabled = state is not (ReaderPlaybackState.Preparing
                or ReaderPlaybackState.Playing);
            controls.IsPauseEnabled = state
                is ReaderPlaybackState.Preparing
                or ReaderPlaybackState.Playing;
            controls.IsPreviousEnabled = true;
            controls.IsNextEnabled = true;
            // Any state other than the three named here is published as Stopped.
            controls.PlaybackStatus = state switch
            {
                ReaderPlaybackState.Playing => WindowsMedia.MediaPlaybackStatus.Playing,
                ReaderPlaybackState.Paused => WindowsMedia.MediaPlaybackStatus.Paused,
                ReaderPlaybackState.Preparing => WindowsMedia.MediaPlaybackStatus.Changing,
                _ => WindowsMedia.MediaPlaybackStatus.Stopped,
            };

            var updater = controls.DisplayUpdater;
            updater.Type = WindowsMedia.MediaPlaybackType.Music;
            updater.MusicProperties.Title = title;
            updater.MusicProperties.Artist = author;
            // The display changes above take effect only once Update commits them.
            updater.Update();
        }
    }

    private sealed class Attachment : IDisposable
    {
        /// <summary>
        /// The delegates are kept in fields so that Dispose can unsubscribe the same instances.
        /// </summary>
        private readonly Action<ReaderPlaybackState> stateChanged;
        private readonly Windows.Foundation.TypedEventHandler<WindowsMedia.SystemMediaTransportControls,
            WindowsMedia.SystemMediaTransportControlsButtonPressedEventArgs> buttonPressed;
        private int disposed;

        public Attachment(
            IReaderPlayback playback,
            WindowsMedia.SystemMediaTransportControls controls)
        {
            Playback = playback;
            Controls = controls;
            // The state argument is ignored; UpdateControls re-reads Playback.State on the main
            // thread, so each queued callback publishes the latest state.
            stateChanged = state => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(
                () => UpdateControls(this));
            buttonPressed = (_, args) => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (gate)
                {
                    // Checked after marshalling, so a press that was queued before this attachment
                    // was replaced is dropped. The event is raised outside gate.
                    if (!ReferenceEquals(current, this))
                        return;
                }

                // Buttons other than these four are ignored.
                switch (args.Button)
                {
                    case WindowsMedia.SystemMediaTransportControlsButton.Play:
                        PlayRequested?.Invoke();
                        break;
                    case WindowsMedia.SystemMediaTransportControlsButton.Pause:
                        PauseRequested?.Invoke();
                        break;
                    case WindowsMedia.SystemMediaTransportControlsButton.Previous:
                        PreviousRequested?.Invoke();
                        break;
                    case WindowsMedia.SystemMediaTransportControlsButton.Next:
                        NextRequested?.Invoke();
                        break;
                }
            });
        }

        public IReaderPlayback Playback { get; }
        public WindowsMedia.SystemMediaTransportControls Controls { get; }

        public void Subscribe()
        {
            Playback.StateChanged += stateChanged;
            Controls.ButtonPressed += buttonPressed;
        }

        public void Dispose()
        {
            // The exchange makes the teardown run once, even if both Attach's replacement and the
            // caller's returned IDisposable dispose it.
            if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0)
                return;

            Playback.StateChanged -= stateChanged;
            Controls.ButtonPressed -= buttonPressed;
            lock (gate)
            {
                // Only the current attachment disables and clears the controls, so disposing a
                // replaced attachment does not blank what a newer one has published.
                if (!ReferenceEquals(current, this))
                    return;
                current = null;
                Controls.IsEnabled = false;
                Controls.DisplayUpdater.ClearAll();
            }
        }
    }
}
