/*
 * Settings panel where the user enters an optional comment and sends a support report. While a
 * send runs, the editor and button are disabled and the status label shows progress.
 * SupportDiagnostics.SendAsync runs on a thread-pool task. Success clears the comment and then
 * awaits onSent, and failures are logged rather than shown beyond the status text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace LanriRix.Maui;

public sealed class SupportSettingsView : ContentView
{
    /// <summary>
    /// MaxLength 4000 equals the comment limit that SupportReportSender checks after trimming.
    /// </summary>
    readonly Editor comment = new() { AutoSize = EditorAutoSizeOption.TextChanges,
        MinimumHeightRequest = 120, MaxLength = 4000 };
    readonly Button send = new() { Text = UiText.Get("SupportSend") };
    readonly Label state = new();

    public SupportSettingsView(Func<Task> onSent)
    {
        comment.Placeholder = UiText.Get("SupportComment");
        SemanticProperties.SetDescription(comment, comment.Placeholder);
        Ui.TextAction(send);
        SemanticProperties.SetDescription(send, send.Text);
        send.Clicked += async (_, _) =>
        {
            send.IsEnabled = false;
            comment.IsEnabled = false;
            state.Text = UiText.Get("SupportSending");
            Ui.Announce(state.Text);
            bool delivered = false;
            try
            {
                // The text is read on the UI thread before Task.Run, so the background lambda
                // never touches the control.
                string message = comment.Text;
                await Task.Run(() => SupportDiagnostics.SendAsync(message));
                comment.Text = "";
                state.Text = UiText.Get("SupportSent");
                delivered = true;
            }
            catch (Exception ex)
            {
                state.Text = UiText.Get("SupportFailed");
                PlaybackLog.WriteException("support.send.failed", ex, extra: $"message={state.Text}");
            }
            finally
            {
                send.IsEnabled = true;
                comment.IsEnabled = true;
                // Only the failure status is announced here. The Sent text is set but not
                // announced.
                if (!delivered)
                    Ui.Announce(state.Text);
            }
            // onSent runs after the controls are re-enabled and outside the first try, so its
            // failure is logged under its own event and leaves the Sent status in place.
            if (delivered)
            {
                try
                {
                    await onSent();
                }
                catch (Exception ex)
                {
                    PlaybackLog.WriteException("support.confirmation.failed", ex, extra: $"message={state.Text}");
                }
            }
        };
        Content = new ScrollView { Content = new VerticalStackLayout { Padding = 20, Spacing = 16,
            Children = {
                Ui.Heading(UiText.Get("SupportTitle"), 24),
                new Label { Text = UiText.Get("SupportDescription") },
                comment, send, state
            } } };
    }
}
