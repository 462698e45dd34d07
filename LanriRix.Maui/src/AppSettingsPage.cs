/*
 * A modal settings page that shows one panel at a time in a shared body view: the voice list taken
 * from a VoicePage, account sync, app icon, support, or a performance panel. Switching tabs and
 * dismissing both cancel performance work and stop the voice preview first, and both do nothing
 * while LibraryCloudService.Transitioning is set. On first appearance the page wraps its content
 * in an EscapePanel and subscribes to its window's modal-popped, destroying and stopped events,
 * which Close unsubscribes. The performance panel has no tab and is opened only through the voice
 * list's OpenAdvanced callback.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LanriRix.Maui;

public sealed class AppSettingsPage : ContentPage
{
    private readonly VoicePage voices;
    private readonly View voiceContent;
    private readonly SyncSettingsView? synchronization;
    private readonly AppIconSettingsView icons;
    private readonly PerformanceSettingsView performance;
    private readonly SupportSettingsView support;
    private Microsoft.Maui.Controls.Window? ownerWindow;
    private bool attached, dismissing;

    /// <summary>
    /// Returning true here swallows the back press while a cloud transition runs; otherwise default
    /// back handling applies.
    /// </summary>
    protected override bool OnBackButtonPressed() => LibraryCloudService.Transitioning || base.OnBackButtonPressed();

    private readonly Button helpTab = new() { Text = UiText.Get("SupportTab") };
    private readonly ContentView body = new();
    private readonly Button syncTab = new() { Text = UiText.Get("SettingsAccount") };
    private readonly Button voiceTab = new() { Text = UiText.Voices };
    private readonly Button iconTab = new() { Text = UiText.AppIcon };
    public AppSettingsPage(Func<bool, Task>? benchmarkReader = null)
    {
        Title = UiText.Settings;
        // Alerts and dismisses only if this page is still on the modal stack, so a completion
        // arriving after the page closed does nothing.
        support = new(async () =>
        {
            if (!Navigation.ModalStack.Contains(this)) return;
            await DisplayAlertAsync(UiText.Get("SupportTitle"), UiText.Get("SupportSent"), UiText.OK);
            await DismissAsync();
        });
        SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.Container);
        voices = new VoicePage(null, ReaderSettings.DefaultLanguage, null, null, null, null);
        // The voice list's view is hosted here, while the VoicePage object still drives
        // activation, preview and closing.
        voiceContent = voices.DetachContentForHost(this);
        icons = new(this);
        performance = new(voices.SuspendHostedAsync, benchmarkReader);
        // Left null where cloud sync is unsupported; the sync tab then gets no grid column and is
        // never shown.
        if (LibraryCloudService.Supported) synchronization = new(this);
        var tabs = new Grid { Padding = new(8, 4), ColumnSpacing = 4 };
        foreach (var tab in new[] { voiceTab, syncTab, iconTab, helpTab })
        {
            // Selection styling is reapplied whenever a tab's platform handler changes.
            tab.BackgroundColor = Colors.Transparent; Ui.TextAction(tab); tab.HandlerChanged += (_, _) => SetSelection();
            tab.FontSize = 13; tab.Padding = new(2, 4); tab.MinimumWidthRequest = 0;
            // Each shown tab gets the next star column, so without sync three tabs share the width
            // equally.
            if (tab != syncTab || synchronization is not null) { var column = tabs.ColumnDefinitions.Count; tabs.ColumnDefinitions.Add(new(GridLength.Star)); tabs.Add(tab, column, 0); }
        }
        var title = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(48) },
            Padding = new(16, 4),
            HeightRequest = 56
        };
        title.Add(new Label { Text = Title, FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }); title.Add(Ui.Icon("xmark", UiText.Close, async () => await DismissAsync(), 1), 1, 0);
        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) } };
        root.Add(title);
        root.Add(tabs, 0, 1);
        root.Add(body, 0, 2); Content = root;
        syncTab.Clicked += async (_, _) => await SelectTabAsync(synchronization!, syncTab);
        voiceTab.Clicked += async (_, _) => await SelectTabAsync(voiceContent, voiceTab);
        iconTab.Clicked += async (_, _) => await SelectTabAsync(icons, iconTab);
        helpTab.Clicked += async (_, _) => await SelectTabAsync(support, helpTab);
        // SelectTabAsync first calls Activate(null) on the performance panel, then this call
        // activates it with the chosen id, so the id wins.
        voices.OpenAdvanced = async id => { await SelectTabAsync(performance, voiceTab); performance.Activate(id); };
        body.Content = voiceContent;
        SetSelection();
    }

    private void SetSelection()
    {
        foreach (var (button, content, name) in new[] { (voiceTab, voiceContent, UiText.Voices), (syncTab, (View)synchronization!, UiText.Get("SettingsAccount")), (iconTab, icons, UiText.AppIcon), (helpTab, support, UiText.Get("SupportTab")) })
        {
            // The voice tab stays highlighted while the performance panel shows, since that panel
            // is reached from the voice list.
            var selected = body.Content == content || (button == voiceTab && body.Content == performance); Ui.SetSelected(button, selected);
            button.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None; SemanticProperties.SetDescription(button, UiText.Format(selected ? UiText.SelectedTab : UiText.Tab, name));
        }
    }

    internal async Task DismissAsync()
    {
        // The flag stops a second dismiss, for example a double click on close, from popping
        // twice; finally clears it so a failed pop can be retried.
        if (dismissing || LibraryCloudService.Transitioning) return;
        dismissing = true;
        try
        {
            await performance.CancelAsync(); voices.StopPreview(); await Navigation.PopModalAsync();
        }
        finally { dismissing = false; }
    }

    private async Task SelectTabAsync(View content, Button tab)
    {
        if (LibraryCloudService.Transitioning) return;
        // Running work is cancelled and the preview stopped before the body content is swapped.
        await performance.CancelAsync(); voices.StopPreview(); body.Content = content; SetSelection();
        // Returning to the voice list reactivates the VoicePage and refreshes its rows.
        if (content == voiceContent) { await voices.ActivateAsync(this); voices.RefreshRows(); }
        if (content == performance) performance.Activate(null); Ui.Focus(tab);
    }

    protected override async void OnAppearing()
    { base.OnAppearing(); if (attached) return; attached = true; ownerWindow = Window; var previous = Content; if (previous is not null) { Content = null; Content = new EscapePanel(previous, async () => await DismissAsync()); }
        if (ownerWindow is not null) { ownerWindow.ModalPopped += OnModalPopped; ownerWindow.Destroying += OnDestroyed; ownerWindow.Stopped += OnStopped; }
        await voices.ActivateAsync(this); }
    private void OnStopped(object? sender, EventArgs e) => performance.Cancel();
    protected override void OnDisappearing() { performance.Cancel(); voices.StopPreview(); base.OnDisappearing(); }
    /// <summary>
    /// ModalPopped fires for any modal in the window, so only this page's own pop triggers cleanup.
    /// </summary>
    private async void OnModalPopped(object? sender, ModalPoppedEventArgs e) { if (e.Modal != this) return; Close(); await voices.CloseHostedAsync(); }
    /// <summary>
    /// On window destruction the hosted voices are abandoned rather than closed asynchronously.
    /// </summary>
    private void OnDestroyed(object? sender, EventArgs e) { voices.AbandonHosted(); Close(); }
    private void Close()
    {
        // Shared cleanup for both the pop and destroy paths.
        performance.Cancel();
        synchronization?.Close();
        if (ownerWindow is not null)
        { ownerWindow.ModalPopped -= OnModalPopped; ownerWindow.Destroying -= OnDestroyed; ownerWindow.Stopped -= OnStopped; }
    }
}
