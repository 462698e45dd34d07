/*
 * Settings panel that turns cloud sync on or off through LibraryStore.Current and reports progress
 * in a status label, an activity indicator and screen-reader announcements. The Toggled handler
 * locks the switch, runs the enable or disable call under a token linked to the view's lifetime,
 * and then resets the switch to LibraryCloudService.Enabled. Close cancels that lifetime token,
 * which interrupts a running operation and suppresses its error alert.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace LanriRix.Maui;

public sealed class SyncSettingsView : ContentView
{
    private readonly Switch enabled = new();
    private readonly Label state = new();
    private readonly ActivityIndicator activity = new();
    /// <summary>
    /// Set while the finally block writes IsToggled back, so the Toggled event this raises is
    /// ignored instead of starting another operation.
    /// </summary>
    private bool updating;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// True while an operation runs, so toggles arriving meanwhile are ignored.
    /// </summary>
    private bool busy;
    private bool closed;
    /// <summary>
    /// Idempotent: only the first call cancels the lifetime token.
    /// </summary>
    public void Close()
    {
        if (closed)
            return;
        closed = true;
        lifetime.Cancel();
    }
    public SyncSettingsView(Page host)
    {
        AutomationProperties.SetIsInAccessibleTree(activity, false);
        enabled.IsToggled = LibraryCloudService.Enabled;
        enabled.IsEnabled = LibraryCloudService.Supported;
        SemanticProperties.SetDescription(enabled, UiText.ICloudSync);
        var row = new HorizontalStackLayout { Spacing = 12 };
        row.Children.Add(new Label { Text = "iCloud", VerticalOptions = LayoutOptions.Center });
        row.Children.Add(enabled);
        var scroll = new ScrollView();
        var stack = new VerticalStackLayout
        {
            Padding = 20,
            Spacing = 16,
            MaximumWidthRequest = 780
        };
        stack.Children.Add(Ui.Heading(UiText.Synchronization, 24));
        stack.Children.Add(new Label { Text = UiText.ICloudDescription });
        stack.Children.Add(row);
        stack.Children.Add(state);
        stack.Children.Add(activity);
        scroll.Content = stack;
        Content = scroll;
        // Status starts blank when sync is supported, otherwise it explains why the switch is
        // disabled.
        state.Text = LibraryCloudService.Supported
            ? ""
            : UiText.ICloudUnavailable;
        enabled.Toggled += async (_, e) =>
        {
            if (updating || busy)
                return;
            busy = true;
            enabled.IsEnabled = false;
            activity.IsRunning = true;
            // Cancelled by Close or after 15 minutes, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            state.Text = e.Value ? UiText.MergingLibraries : UiText.CopyingLibrary;
            SemanticProperties.SetDescription(activity, state.Text);
            Ui.Announce(state.Text);
            try
            {
                if (e.Value)
                    await LibraryStore.Current.EnableCloudAsync(timeout.Token);
                else
                    await LibraryStore.Current.DisableCloudAsync(
                        () => host.DisplayAlertAsync(
                            UiText.LocalCopyComplete,
                            UiText.RemoveCloudQuestion,
                            UiText.Remove,
                            UiText.Keep),
                        timeout.Token);
                // Status follows the resulting state, not the requested one, since the store may
                // leave sync as it was.
                state.Text = LibraryCloudService.Enabled
                    ? UiText.ICloudActive
                    : UiText.LibraryLocal;
            }
            catch (Exception ex)
            {
                PlaybackLog.WriteException("AppSettingsPage.caught", ex);
                state.Text = LibraryCloudService.Enabled
                    ? UiText.ICloudStillActive
                    : UiText.ICloudDisabledCheck;
                if (!closed)
                    await ErrorAlert.DisplayErrorAsync(
                        host,
                        UiText.SyncIncomplete,
                        ex is OperationCanceledException
                            ? UiText.OperationInterrupted
                            : ex.Message,
                        UiText.OK,
                        ex);
            }
            finally
            {
                updating = true;
                enabled.IsToggled = LibraryCloudService.Enabled;
                updating = false;
                busy = false;
                // The switch stays disabled where sync is unsupported.
                enabled.IsEnabled = LibraryCloudService.Supported;
                activity.IsRunning = false;
                Ui.Announce(state.Text);
                Ui.Focus(enabled);
            }
        };
    }
}
