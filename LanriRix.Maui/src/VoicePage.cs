/*
 * Shows a panel for picking the reading voice and speed for one book, or for the default when no
 * book id is given. It lists downloadable catalog voices and system voices that fit the current
 * language, and it can preview, select, download, update, remove and performance-check them.
 * Construction only builds the controls. ActivateAsync loads the system voices and the catalog and
 * fills the rows, and Render rebuilds everything from ReaderSettings and VoiceCatalogStore after
 * each change. Select, preview, install and measurement work share the voiceRequest counter, the
 * busy flag and the lifetime token, so that results from an older or cancelled request are
 * dropped. Closing runs once, and it clears a chosen voice that is no longer available.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Runtime.InteropServices;

namespace LanriRix.Maui;

public sealed class VoicePage : ContentPage
{
    /// <summary>
    /// Null means the panel edits the default voice, not a book override. The title, the reset
    /// buttons and where the language is saved all depend on this.
    /// </summary>
    private readonly string? bookId;
    private readonly Grid header;
    private readonly ImageButton closeButton;
    /// <summary>
    /// This is mutable because the picker and the book reset can switch it. Handlers read
    /// this.language at event time and do not use the constructor argument.
    /// </summary>
    private string language;
    private readonly Func<Task>? beforeAction;
    private readonly Action<bool>? changed;
    private readonly Func<ReaderPlaybackState>? playbackState;
    /// <summary>
    /// Each panel owns its own preview engine, and ClosePreview disposes it.
    /// </summary>
    private readonly IReaderPlayback preview = ReaderPlaybackFactory.Create();
    /// <summary>
    /// Stays empty until ActivateAsync has loaded the platform voices. systemVoicesLoaded tells an
    /// empty result apart from the not-yet-loaded state.
    /// </summary>
    private IReadOnlyList<PortableSystemVoice> systemVoices = Array.Empty<PortableSystemVoice>();
    private readonly Picker languagePicker;
    private readonly VerticalStackLayout rows = new() { Spacing = 4 };
    private readonly CancellationTokenSource lifetime = new();
    private string? previewVoice;
    /// <summary>
    /// busy covers an install or remove in progress. closed is set once in ClosePreview and is
    /// never reset. dismissing blocks a second DismissAsync while one is running.
    /// </summary>
    private bool busy, closed, dismissing;
    private Window? ownerWindow;
    private Page? modalContainer;
    private bool appeared, systemVoicesLoaded;
    /// <summary>
    /// Holds the single close task, so every close path awaits the same reconciliation.
    /// </summary>
    private Task? closing;
    private Page? presentationHost;
    /// <summary>
    /// Assigned in the constructor before any Render can run.
    /// </summary>
    private Slider rateSlider = null!;
    private Label rateCaption = null!;
    /// <summary>
    /// Raised while Render writes the slider programmatically, so the ValueChanged handler does not
    /// save that value back as a user change.
    /// </summary>
    private bool refreshingRate;
    private bool compactRows;
    private View? settingsControls;
    /// <summary>
    /// Render rebuilds both maps on each pass. They let focus return to a row's select button or
    /// action button after a rebuild.
    /// </summary>
    private readonly Dictionary<string, Button> choices = new();
    private readonly Dictionary<string, ImageButton> actions = new();
    private string? focusVoice;
    /// <summary>
    /// Catalog ids whose last install or remove threw. VoiceRowActions uses this to offer a retry
    /// action.
    /// </summary>
    private readonly HashSet<string> failedDownloads = new();
    /// <summary>
    /// Per-voice status text shown under a row, such as the checking notice or a failure. It is
    /// shown only when no stored measurement or Pocket optimization supplies its own message.
    /// </summary>
    private readonly Dictionary<string, string> performanceErrors = new();
    /// <summary>
    /// The catalog id being measured right now. VoiceRow shows this voice in the Checking state.
    /// </summary>
    private string? checkingVoice;
    private CancellationTokenSource? performanceCancellation;
    private Task<bool>? performanceTask;
    /// <summary>
    /// Every select, preview, install or pause increments this counter. An async step that finds
    /// the counter has moved on stops without touching settings or the UI.
    /// </summary>
    private int voiceRequest;

    /// <summary>
    /// When a host supplies this, the Advanced button calls it and no longer pushes its own modal
    /// page.
    /// </summary>
    internal Func<string?, Task>? OpenAdvanced { get; set; }

    internal void RefreshRows() => Render();
    /// <summary>
    /// Dialogs and navigation go through the host page once the content has been moved into it, and
    /// through this page otherwise.
    /// </summary>
    private Page Presentation => presentationHost ?? this;

    /// <summary>
    /// The slider shows the stored rate times this factor. For example, a stored rate of 0.4 shows
    /// as 1.0 for a local voice and 0.8 for any other voice.
    /// </summary>
    private double SpeedFactor => ReaderPlaybackFactory.IsLocalVoice(ReaderSettings.Voice(bookId, language)) ? 2.5 : 2.0;

    public VoicePage(string? bookId, string language, Func<Task>? beforeAction, Action<bool>? changed,
        string? bookLanguage = null, Func<ReaderPlaybackState>? playbackState = null)
    {
        this.bookId = bookId;
        this.language = language;
        this.beforeAction = beforeAction;
        this.changed = changed;
        this.playbackState = playbackState;
        VoiceCatalogStore.Current.InstallationChanged += OnVoiceInstallationChanged;
        rows.SizeChanged += (_, _) =>
        {
            // When rows are at least 660 wide, compactRows becomes true. A rebuild happens only
            // when that flag flips, and it waits while an install holds the busy flag.
            var compact = rows.Width >= 660;
            if (compact == compactRows || closed) return;
            compactRows = compact;
            if (!busy) Render();
        };
        Title = bookId is null ? UiText.DefaultVoice : UiText.VoiceAndSpeed;
        NavigationPage.SetHasNavigationBar(this, false);

        // Voices remains visible at the top of Reader Settings on Android and
        // iOS. Only the platform and status-bar insets are reserved.
        SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.Container);
        header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(48), new ColumnDefinition(48) }, Padding = new Thickness(16, 4), HeightRequest = 56 };
        header.Add(new Label { Text = Title, FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation });
        // Refetches the catalog and then re-renders the rows.
        header.Add(Ui.Icon("arrow.clockwise", UiText.RefreshCatalog, async () => await RefreshAsync()), 1, 0);
        closeButton = Ui.Icon("xmark", UiText.CloseVoices, async () => await DismissAsync());
        header.Add(closeButton, 2, 0);

        var activeVoice = ReaderSettings.Voice(bookId, language);
        // The range is 0.2 to 0.74 times the factor: 0.5 to 1.85 for a local voice and 0.4 to 1.48
        // otherwise.
        var slider = rateSlider = new Slider(0.2 * SpeedFactor, 0.74 * SpeedFactor, ReaderSettings.VoiceRate(activeVoice, bookId, language) * SpeedFactor);
        var rateLabel = rateCaption = new Label { Text = UiText.Format(UiText.SpeedValue, slider.Value), FontSize = 16 };
        SemanticProperties.SetDescription(slider, rateLabel.Text);
        slider.ValueChanged += (_, e) =>
        {
            if (refreshingRate) return;
            // Divides by the factor to get the stored rate and saves it for the voice selected at
            // this moment. A slider value of 1.0 with a local voice saves 0.4.
            ReaderSettings.SetVoiceRate(ReaderSettings.Voice(bookId, this.language), e.NewValue / SpeedFactor, this.language);
            rateLabel.Text = UiText.Format(UiText.SpeedValue, e.NewValue);
            SemanticProperties.SetDescription(slider, rateLabel.Text);
            changed?.Invoke(false);
            // Only a preview that is speaking and not paused follows the new rate. A local voice
            // changes speed in place; any other voice restarts the sample, because its rate is
            // only read when Speak is called.
            if (preview.IsSpeaking && !preview.IsPaused && previewVoice is not null)
            {
                if (ReaderPlaybackFactory.IsLocalVoice(previewVoice))
                    preview.SetPiperRate((float)(e.NewValue / SpeedFactor));
                else
                    SpeakPreview(previewVoice);
            }
        };

        // Before system voices load, the picker offers only the fixed download languages.
        // ActivateAsync widens the list later.
        var languages = languagesForDownload.Distinct().Order().ToList();
        // Items are primary language subtags, so "en-US" selects "en".
        languagePicker = new Picker { Title = UiText.Language, ItemDisplayBinding = new Binding(".", converter: new LanguageNameConverter()), ItemsSource = languages, SelectedItem = language.Split('-')[0] };
        var picker = languagePicker;
        picker.SelectedIndexChanged += async (_, _) =>
        {
            // Picking a language that is compatible with the current one, or a change made during
            // Render, does nothing. This keeps a region variant from being replaced by its bare
            // subtag.
            if (refreshingRate || picker.SelectedItem is not string value || ReaderSettings.Compatible(value, this.language))
                return;
            // Stops any preview and pending voice request before the language changes.
            await PauseForAction();
            this.language = value;
            if (bookId is null)
                ReaderSettings.SetDefaultLanguage(value);
            else
                ReaderSettings.SetLanguage(bookId, value);
            changed?.Invoke(false);
            Render();
        };
        // The label starts from one of these four steps, and a stored pause matching none of them
        // shows as the first step. The slider itself is continuous between 0 and 0.4.
        var pausesValues = new[] { 0d, 0.1, 0.2, 0.4 };
        var pauseIndex = Array.IndexOf(pausesValues, ReaderSettings.ParagraphPause(activeVoice));
        if (pauseIndex < 0) pauseIndex = 0;
        var pauseLabel = new Label { Text = UiText.Format(UiText.Get("PlaybackPausesValue"), pausesValues[pauseIndex]), FontSize = 16, VerticalOptions = LayoutOptions.Center };
        var pauseSlider = new Slider(0, 0.4, pausesValues[pauseIndex]);
        SemanticProperties.SetDescription(pauseSlider, UiText.ParagraphPause + ". " + UiText.Format(UiText.PauseValue, ReaderSettings.ParagraphPause(activeVoice)));
        pauseSlider.ValueChanged += (_, e) =>
        {
            ReaderSettings.SetParagraphPause(e.NewValue);
            // The label reads the pause back from ReaderSettings, which shows the stored value
            // rather than the raw slider position. It uses the voice that was active when the
            // panel was built.
            pauseLabel.Text = UiText.Format(UiText.Get("PlaybackPausesValue"), ReaderSettings.ParagraphPause(activeVoice));
            SemanticProperties.SetDescription(pauseSlider, UiText.ParagraphPause + ". " + UiText.Format(UiText.PauseValue, ReaderSettings.ParagraphPause(activeVoice)));
            changed?.Invoke(false);
        };
        var speedGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(new GridLength(2, GridUnitType.Star)) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 8
        };

        rateLabel.VerticalOptions = LayoutOptions.Center;
        pauseSlider.VerticalOptions = slider.VerticalOptions = LayoutOptions.Center;
        pauseSlider.MinimumHeightRequest = slider.MinimumHeightRequest = 44;
        speedGrid.Add(pauseLabel);
        speedGrid.Add(pauseSlider, 1, 0);
        speedGrid.Add(rateLabel, 0, 1);
        speedGrid.Add(slider, 1, 1);

        // Language picker on the left, resets on the right.
        var languageRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        picker.FontSize = 13;
        picker.MinimumWidthRequest = 0;
        picker.VerticalOptions = LayoutOptions.Center;
        languageRow.Add(picker);
        // The reset and save-as-default buttons exist only for a book. The default panel has
        // nothing to reset or promote.
        if (bookId is not null)
        {
            var resetBook = new Button { Text = "× " + UiText.Get("VoiceReset"), FontSize = 12, Padding = new Thickness(6, 4), MinimumWidthRequest = 0, MinimumHeightRequest = 44 };
            Ui.TextAction(resetBook);
            SemanticProperties.SetDescription(resetBook, UiText.ResetBook);
            SemanticProperties.SetHint(resetBook, UiText.ResetBookHint);
            resetBook.Clicked += async (_, _) =>
            {
                // Pauses playback before clearing the book overrides, so nothing keeps speaking
                // with a voice that is being reset.
                await PauseForAction();
                ReaderSettings.ResetBookOverrides(bookId);
                // Uses the book's own language if one was passed in; otherwise it normalizes the
                // current language.
                this.language = ReaderPolicy.Language(bookLanguage ?? this.language);
                // Moving the picker here fires SelectedIndexChanged. That handler returns early
                // because this.language is already compatible with the new item.
                languagePicker.SelectedItem = this.language.Split('-')[0];
                changed?.Invoke(false);
                Render();
            };
            languageRow.Add(resetBook, 1, 0);
            var bookDefault = new Button
            {
                Text = "✓ " + UiText.Get("VoiceDefaultShort"),
                FontSize = 12,
                Padding = new Thickness(6, 4),
                MinimumWidthRequest = 0,
                MinimumHeightRequest = 44
            };
            Ui.TextAction(bookDefault);
            SemanticProperties.SetDescription(bookDefault, UiText.Get("SaveVoiceDefault"));
            bookDefault.Clicked += (_, _) =>
            {
                if (busy || closed) return;
                // Copies the book's effective voice into the default setting for this language and
                // leaves the book override as it is.
                ReaderSettings.SetVoice(null, ReaderSettings.Voice(bookId, this.language), this.language);
            };
            languageRow.Add(bookDefault, 2, 0);
        }

        settingsControls = new VerticalStackLayout
        {
            Padding = 20,
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Fill,
            MaximumWidthRequest = 780,
            Children =
            {
                languageRow,
                speedGrid,
                rows
            }
        };
        var layout = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        layout.Add(header);
        layout.Add(new ScrollView { Content = settingsControls }, 0, 1);
        // The escape handler takes the same dismiss path as the close button.
        Content = new EscapePanel(layout, async () => await DismissAsync());
        // Preview failures raise an alert only while the panel is open, so a disposed panel shows
        // no dialogs.
        preview.Failed += async message => { if (!closed) await ErrorAlert.DisplayErrorAsync(Presentation, UiText.PreviewFailed, message, UiText.OK); };

        // Rows, download and preview are deliberately deferred to ActivateAsync.
        // Constructing the page must not download or initialize an engine.
    }

    private async Task DismissAsync()
    {
        // Ignored while a dismiss is already in progress or while the library cloud service
        // reports a transition.
        if (dismissing || LibraryCloudService.Transitioning) return;
        dismissing = true;
        try
        {
            // Reconciles the voice before popping, so the reader never resumes with a voice that
            // cannot be used.
            await CloseAsync();
            await Presentation.Navigation.PopModalAsync();
        }
        finally
        {
            dismissing = false;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // ActivateAsync returns at once after the first call, so appearing again does not reload
        // or re-render.
        await ActivateAsync();
    }

    /// <summary>
    /// Hands the panel body to a host page. The close button and its column are hidden because the
    /// host decides when the panel closes. Dialogs then target the host.
    /// </summary>
    internal View? DetachContentForHost(Page host)
    {
        presentationHost = host;
        closeButton.IsVisible = false;
        header.ColumnDefinitions[2].Width = 0;
        var content = Content;
        Content = null;
        if (content is EscapePanel panel && panel.Content is { } body)
        {
            // Unwraps the EscapePanel so the host receives the body without this page's escape
            // handler.
            panel.Content = null;
            return body;
        }

        return content;
    }

    internal async Task SuspendHostedAsync()
    {
        // Closing an emptied drawer must not revoke a download that has
        // just started and may survive for the total active-task window.
        if (!busy) voiceRequest++;
        await CancelPerformanceAsync();
        preview.Stop();
        // Also releases the local engine, so it is not held in memory while the panel is hidden.
        await preview.UnloadPiperAsync();
    }

    internal Task CloseHostedAsync() => CloseAsync();

    internal void AbandonHosted() => ClosePreview();

    internal async Task ActivateAsync(Page? host = null)
    {
        // Runs at most once per page and never after close.
        if (appeared || closed) return;
        appeared = true;
        ownerWindow = (host ?? this).Window;
        // Android and iOS wrap modal content in a NavigationPage. Track the
        // pushed shell, not this page, or our own PopModalAsync looks external.
        modalContainer = (host ?? this).Navigation.ModalStack.LastOrDefault();
        if (ownerWindow is not null)
        {
            ownerWindow.ModalPopped += OnModalPopped;
            ownerWindow.Destroying += OnWindowDestroying;
        }
        try
        {
            systemVoices = await SystemVoiceCatalog.GetVoicesAsync();
            // Close can finish while the platform query is pending, so it is checked before any
            // state is touched.
            if (closed) return;
            systemVoicesLoaded = true;
            // Adds the primary subtag of every system voice to the download languages. Distinct
            // and Order keep each code once, in sorted order.
            languagePicker.ItemsSource = languagesForDownload.Concat(systemVoices.Select(v => v.Language.Split('-')[0])).Distinct().Order().ToList();
            languagePicker.SelectedItem = language.Split('-')[0];
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            if (!closed)
                await ErrorAlert.DisplayErrorAsync(Presentation, UiText.VoicesUnavailable, ex.Message, UiText.OK, ex);
        }
        // Runs even when system voices failed to load, so catalog voices are still listed.
        await RefreshAsync();
    }

    private async void OnModalPopped(object? sender, ModalPoppedEventArgs e)
    {
        // This also catches the hardware Back button, whose default implementation
        // dismisses the entire modal stack rather than the topmost NavigationPage.
        if (e.Modal == modalContainer) await CloseAsync();
    }

    /// <summary>
    /// If the window is destroyed, only the preview teardown runs; there is no voice
    /// reconciliation.
    /// </summary>
    private void OnWindowDestroying(object? sender, EventArgs e) => ClosePreview();

    public void StopPreview()
    {
        if (!closed) preview.Stop();
    }
    protected override void OnDisappearing() { StopPreview(); base.OnDisappearing(); }

    /// <summary>
    /// The first caller starts CloseCoreAsync and later callers get the same task, so the
    /// reconciliation below runs only once.
    /// </summary>
    private Task CloseAsync() => closing ??= CloseCoreAsync();

    private async Task CloseCoreAsync()
    {
        if (closed) return;
        try
        {
            // Marks the page closed and releases the engine first, so no later Render or preview
            // can run during the await below.
            ClosePreview();
            // A page that never activated has loaded nothing to check voices against.
            if (!appeared) return;
            // Every Voices panel close must leave a complete effective voice
            // on every platform: Android/iOS back and gestures, desktop close
            // controls, and even a discarded appearance with no usable voice.
            var catalog = VoiceCatalogStore.Current;
            var currentVoice = ReaderSettings.Voice(bookId, language);
            // An empty voice id means the platform default and needs no check.
            if (currentVoice.Length == 0 || IsAvailable(currentVoice)) return;
            if (beforeAction is not null)
                await beforeAction();
            if (ReaderSettings.ClearUnavailableVoice(bookId, language, IsAvailable))
            {
                PlaybackLog.WriteDeferred("voice.selection.unavailable.cleared", 0, -1,
                    detail: "trigger=voices-panel-close;fallback=default-or-system");
                changed?.Invoke(false);
            }

            // A local voice counts as available unless the catalog has marked it unavailable. A
            // system voice counts as available until the system list has loaded, and after that
            // only if the list contains its id.
            bool IsAvailable(string id) => ReaderPolicy.IsLocalVoice(id)
                ? !catalog.IsKnownUnavailable(id)
                : !systemVoicesLoaded || systemVoices.Any(v => v.Id == id);
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            PlaybackLog.WriteDeferred("voice.selection.reconcile.failed", 0, -1, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Idempotent teardown. Cancelling lifetime aborts the catalog refresh, downloads and
    /// measurement timeouts that are linked to it.
    /// </summary>
    private void ClosePreview()
    {
        if (closed) return;
        closed = true;
        lifetime.Cancel();
        preview.Dispose();
        VoiceCatalogStore.Current.InstallationChanged -= OnVoiceInstallationChanged;
        if (ownerWindow is not null)
        {
            ownerWindow.ModalPopped -= OnModalPopped;
            ownerWindow.Destroying -= OnWindowDestroying;
        }
    }

    private void OnVoiceInstallationChanged()
    {
        // Installation events can arrive off the UI thread. The rebuild is skipped during an
        // install or a measurement, because those re-render when they finish.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!closed && !busy && checkingVoice is null) Render();
        });
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Cancellation comes only from closing, so it is swallowed silently.
            await VoiceCatalogStore.Current.RefreshAsync(lifetime.Token);
            if (!closed) Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            if (!closed) await ErrorAlert.DisplayErrorAsync(Presentation, UiText.CatalogUnavailable, ex.Message, UiText.OK, ex);
        }
    }
    private async Task PauseForAction(bool cancelPerformance = true)
    {
        // Passing false lets a caller that already holds a request id pause without invalidating
        // it.
        if (cancelPerformance) { voiceRequest++; await CancelPerformanceAsync(); }
        // Stops the preview first, then asks the reader to pause through beforeAction.
        preview.Stop();
        if (beforeAction is not null) await beforeAction();
    }
    private void SpeakPreview(string id)
    {
        previewVoice = id;
        var sample = VoiceSample.Text(language);
        // Speaks a fixed sample in the current language at the rate stored for this voice, so the
        // preview matches what the reader would use.
        preview.Speak(sample, new PlaybackToken(0, 0), language, (float)ReaderSettings.VoiceRate(id, bookId, language), id);
    }

    private async Task OpenAdvancedModalAsync(string? id)
    {
        // The panel suspends this page's preview engine and pending requests before doing its own
        // work.
        var panel = new PerformanceSettingsView(SuspendHostedAsync);
        var page = new ContentPage { Title = UiText.Get("PerformanceAdvanced"), SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.Container) };
        var layout = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(48) }, Padding = 12 };
        header.Add(new Label { Text = page.Title, FontSize = 20 });
        // Inside this method CloseAsync means the local function below, so this icon pops only the
        // Advanced page and leaves the Voices panel open.
        header.Add(Ui.Icon("xmark", UiText.Close, async () => await CloseAsync()), 1, 0);
        layout.Add(header);
        layout.Add(panel, 0, 1);
        page.Content = new EscapePanel(layout, async () => await CloseAsync());
        Window? window = Presentation.Window;
        if (window is not null)
            window.Stopped += OnStopped;
        // Every way of leaving the Advanced page cancels its work, unhooks the window handler and
        // re-renders the rows with any new measurements.
        page.Disappearing += (_, _) =>
        {
            panel.Cancel();
            if (window is not null)
                window.Stopped -= OnStopped;
            Render();
        };
        panel.Activate(id);
        await Presentation.Navigation.PushModalAsync(page);

        async Task CloseAsync()
        {
            await panel.CancelAsync();
            await Presentation.Navigation.PopModalAsync();
            Render();
        }

        void OnStopped(object? sender, EventArgs e) => panel.Cancel();
    }
    /// <summary>
    /// Disabling the settings container blocks the language, speed and row controls together while
    /// an install runs.
    /// </summary>
    private void SetBusy(bool value) { busy = value; settingsControls!.IsEnabled = !value; }
    /// <summary>
    /// A request is current only if the panel is open and no newer request has been started.
    /// </summary>
    private bool CurrentVoiceRequest(int request) => !closed && request == voiceRequest;

    private async Task CancelPerformanceAsync()
    {
        performanceCancellation?.Cancel();
        // Waits for the running measurement to observe cancellation. A finished task returns at
        // once, so repeated calls cost nothing.
        if (performanceTask is { } task) await task;
    }

    /// <summary>
    /// Selects a voice when play is false and previews it when play is true. Either way, a voice
    /// that needs a device performance check is measured first.
    /// </summary>
    private async Task UseVoiceAsync(string id, string lang, DownloadVoice? voice, bool play)
    {
        if (busy || closed) return;
        // Takes a new request id, so older select, preview or install continuations stop at their
        // next check.
        var request = ++voiceRequest;
        await CancelPerformanceAsync();
        if (!CurrentVoiceRequest(request)) return;

        try
        {
            // Select/Preview may be the first user interaction. The shared
            // coordinator allows a second pause to reject here without first
            // measuring or downloading a replacement voice.
            var resumePlayback = await VoiceChangePlayback.PauseAsync(playbackState, play, () => PauseForAction(false));
            if (!CurrentVoiceRequest(request)) return;

            if (VoicePerformanceCheck.Required(voice))
            {
                var installedPerformanceVoice = VoiceCatalogStore.Current.InstalledVoice(voice!.Id);
                // A voice with no installed copy cannot be measured, so the request ends without
                // selecting.
                if (installedPerformanceVoice is null) return;
                var existing = VoicePerformanceCheck.Read(
                    installedPerformanceVoice, DevicePerformanceKey, 4);
                // Users may deliberately select a slower-than-realtime Pocket
                // voice in Advanced Settings. Its measured configuration (or a
                // representative cached measurement) must not block that choice.
                if (PocketVoiceOptimization.Read(installedPerformanceVoice) is null && existing is null)
                {
                    // The runtime may still be warm from a previous selection.
                    // Release it before the first exact per-voice measurement.
                    await preview.UnloadPiperAsync();
                    // A measurement that returns false ends the request. A false result, a failure
                    // and a timeout all leave the current voice unchanged.
                    if (!CurrentVoiceRequest(request) || !await MeasureVoiceAsync(installedPerformanceVoice, request)) return;
                }
            }

            // The language may have changed while the pause or the measurement was awaited; an
            // incompatible result is dropped.
            if (!CurrentVoiceRequest(request) || !ReaderSettings.Compatible(lang, language))
                return;
            if (play) SpeakPreview(id);
            else
            {
                ReaderSettings.SetVoice(bookId, id, lang);
                changed?.Invoke(resumePlayback);
                // Render moves focus back to this row after the rebuild in finally.
                focusVoice = id;
            }
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            PlaybackLog.WriteDeferred("voice.performance.prepare.failed", 0, -1, ex.GetType().Name);
            if (CurrentVoiceRequest(request))
            {
                // The message goes under the row; a stale request neither records nor announces
                // its failure.
                if (voice is not null) performanceErrors[voice.Id] = UiText.VoicePerformanceFailed;
                Ui.Announce(UiText.VoicePerformanceFailed);
            }
        }
        finally
        {
            // Only the current request re-renders, so an old request cannot overwrite a newer
            // state.
            if (CurrentVoiceRequest(request)) Render();
        }
    }
    private Task<bool> MeasureVoiceAsync(DownloadVoice voice, int request)
        => performanceTask = RunVoiceMeasurementAsync(voice, request);

    // Serialize process-wide Piper initialization across every Voices panel
    // instance. Without this, a stale synchronous runtime can coincidentally
    // initialize Piper while its async path owns the completion state; real
    // iOS/Android devices then enter their measured Piper load paths together.
    private static SemaphoreSlim performanceGate => VoiceMeasurementGate.Instance;

    /// <summary>
    /// Cached measurements are keyed by platform, model and process architecture, so a result from
    /// one device or architecture is not reused on another.
    /// </summary>
    private static string DevicePerformanceKey =>
        $"{DeviceInfo.Current.Platform}|{DeviceInfo.Current.Model}|{RuntimeInformation.ProcessArchitecture}";

    private async Task<bool> RunVoiceMeasurementAsync(DownloadVoice voice, int request)
    {
        // Checks the request before and after the cached lookup. A stored result skips the
        // measurement and returns its Valid flag.
        if (!CurrentVoiceRequest(request)) return false;
        if (!VoicePerformanceCheck.Required(voice)) return true;
        var device = DevicePerformanceKey;
        var current = VoicePerformanceCheck.Read(voice, device, 4);
        if (current is not null) return current.Valid;

        // The timeout is linked to lifetime, so closing the panel also stops the measurement.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(VoicePerformanceCheck.Timeout);
        performanceCancellation = timeout;
        checkingVoice = voice.Id;
        performanceErrors[voice.Id] = UiText.CheckingVoicePerformance;
        // Renders now so the row shows the checking state while the measurement waits for the
        // gate.
        Render();
        Ui.Announce(UiText.CheckingVoicePerformance);
        var elapsed = Stopwatch.StartNew();
        var entered = false;
        try
        {
            var assets = VoiceCatalogStore.Current.Assets(voice.Id)
                ?? throw new FileNotFoundException(UiText.VoiceFilesMissing);
            // Waits for any measurement started by another panel instance. The gate is released in
            // finally only if it was entered.
            await performanceGate.WaitAsync(timeout.Token);
            entered = true;
            PlaybackLog.WriteDeferred("voice.performance.start", 0, -1,
                detail: $"voice={voice.SelectionId};engine={voice.Engine};timeoutSeconds={VoicePerformanceCheck.Timeout.TotalSeconds}");
            // Measure the exact voice, platform, runtime, and settings.
            var result = await Task.Run(() =>
            {
                // A fresh runtime per measurement, run off the UI thread and disposed when the
                // measurement ends.
                using var runtime = new PortableTtsRuntime();
                return VoicePerformanceCheck.Measure(
                    runtime, assets, timeout.Token, null, voice.Language);
            }, timeout.Token);
            // Treats a measurement that finished after the timeout as failed, so its result is not
            // saved.
            timeout.Token.ThrowIfCancellationRequested();
            // A result for a superseded request is dropped without saving.
            if (!CurrentVoiceRequest(request)) return false;
            VoicePerformanceCheck.Save(voice, device, result);
            performanceErrors.Remove(voice.Id);
            PlaybackLog.WriteDeferred("voice.performance.finish", 0, -1,
                detail: FormattableString.Invariant($"voice={voice.SelectionId};engine={voice.Engine};audioSeconds={result.AudioSeconds:F3};productionSeconds={result.ProductionSeconds:F3};supported={result.Supported};elapsedMs={elapsed.Elapsed.TotalMilliseconds:F0}"));
            if (!result.Supported)
                Ui.Announce(voice.Engine == "pocket"
                    ? UiText.Get("PerformanceAdvancedHint")
                    : UiText.VoiceDeviceTooSlow);
            // Valid, not Supported, decides whether selection continues. An unsupported result
            // only adds an announcement.
            return result.Valid;
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            PlaybackLog.WriteDeferred("voice.performance.failed", 0, -1,
                ex.GetType().Name,
                FormattableString.Invariant($"elapsedMs={elapsed.Elapsed.TotalMilliseconds:F0}"));
            if (CurrentVoiceRequest(request))
            {
                performanceErrors[voice.Id] = UiText.VoicePerformanceFailed;
                Ui.Announce(UiText.VoicePerformanceFailed);
            }
            else performanceErrors.Remove(voice.Id);
            return false;
        }
        finally
        {
            // A newer measurement may already have replaced these fields, so they are cleared only
            // if they still belong to this run.
            if (ReferenceEquals(performanceCancellation, timeout))
            {
                performanceCancellation = null;
                checkingVoice = null;
            }
            if (entered) performanceGate.Release();
        }
    }

    /// <summary>
    /// These languages are always offered, even before any system voice has loaded.
    /// </summary>
    private static readonly string[] languagesForDownload = ["it", "en", "fr", "de", "es", "pt", "nl", "hi", "sv"];

    private async void Render()
    {
        // Setting Maximum before Minimum is safe with either factor. The new maximum (1.48 or
        // 1.85) stays above the old minimum (0.5 or 0.4), and the new minimum stays below it.
        refreshingRate = true;
        rateSlider.Maximum = 0.74 * SpeedFactor; rateSlider.Minimum = 0.2 * SpeedFactor; rateSlider.Value = ReaderSettings.VoiceRate(ReaderSettings.Voice(bookId, language), bookId, language) * SpeedFactor;
        rateCaption.Text = UiText.Format(UiText.SpeedValue, rateSlider.Value); SemanticProperties.SetDescription(rateSlider, rateCaption.Text);
        refreshingRate = false;
        // The rate controls are refreshed even after close; the row rebuild is not.
        if (closed) return;
        try
        {
            RenderRows();
            if (focusVoice is not null)
            {
                // Prefers the row's select button, and falls back to its action button when the
                // voice cannot be selected yet.
                if (choices.TryGetValue(focusVoice, out var choice) && choice.IsEnabled)
                    Ui.Focus(choice);
                else if (actions.TryGetValue(focusVoice, out var action))
                    Ui.Focus(action);
            }
            // Focus is restored only once, so later rebuilds do not move focus again.
            focusVoice = null;
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("VoicePage.caught", ex);
            // Render can be triggered from background close paths on some
            // platforms. Swallowing a DisplayAlert failure here could keep a
            // modal page alive even after its state has been torn down.
            if (!closed)
                await ErrorAlert.DisplayErrorAsync(Presentation, UiText.VoiceUnavailable, ex.Message, UiText.OK, ex);
        }
    }

    /// <summary>
    /// Rebuilds every row from scratch: catalog voices for the language first, then system voices.
    /// The maps are cleared with them, so no stale controls stay reachable.
    /// </summary>
    private void RenderRows()
    {
        choices.Clear();
        actions.Clear();
        rows.Clear();
        var available = VoiceCatalogStore.Current.Voices
            .Where(v => ReaderSettings.Compatible(v.Language, language))
            .ToList();
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        header.Add(Ui.Heading(UiText.DownloadableVoices));
        // The Advanced button appears only when the current language has at least one Pocket
        // voice.
        if (available.Any(voice => voice.Engine == "pocket"))
        {
            var advanced = new Button { Text = UiText.Get("PerformanceAdvanced"), FontSize = 12, Padding = new Thickness(8, 4), VerticalOptions = LayoutOptions.Center };
            Ui.TextAction(advanced);
            SemanticProperties.SetDescription(advanced, UiText.Get("PerformanceAdvanced"));
            advanced.Clicked += async (_, _) =>
            {
                if (busy || closed) return;
                try
                {
                    await PauseForAction();
                    // Unloads the preview engine before the Advanced page runs its own
                    // measurements.
                    await SuspendHostedAsync();
                    var selected = ReaderSettings.Voice(bookId, language);
                    // Targets the selected Pocket voice first, then the first installed Pocket
                    // voice. If neither exists, the page opens with a null id.
                    var target = available.FirstOrDefault(v => v.Engine == "pocket" && v.SelectionId == selected)
                        ?? available.FirstOrDefault(v => v.Engine == "pocket" && VoiceCatalogStore.Current.InstalledVoice(v.Id) is not null);
                    if (OpenAdvanced is not null) await OpenAdvanced(target?.Id);
                    else await OpenAdvancedModalAsync(target?.Id);
                }
                catch (Exception ex)
                {
                    PlaybackLog.WriteException("VoicePage.caught", ex);
                    if (!closed) await ErrorAlert.DisplayErrorAsync(Presentation, UiText.VoiceUnavailable, ex.Message, UiText.OK, ex);
                }
            };
            header.Add(advanced, 1, 0);
        }
        rows.Add(header);
        // Pocket voices come first. OrderBy is stable, so the catalog order is kept within each
        // group.
        foreach (var item in available.OrderBy(v => v.Engine == "pocket" ? 0 : 1))
            rows.Add(VoiceRow(item.SelectionId, DownloadVoiceName(item), item.Language,
                VoiceCatalogStore.Current.Assets(item.Id) is not null, item));
        rows.Add(Ui.Heading(UiText.SystemVoices));
        foreach (var item in systemVoices.Where(v => ReaderSettings.Compatible(v.Language, language)).OrderBy(v => v.Name))
            rows.Add(VoiceRow(item.Id, item.Name, item.Language, true, null));
    }

    /// <summary>
    /// Builds one row: a select button with a caption, a helper line for performance text, and the
    /// preview or download action. A remove button is added when allowed.
    /// </summary>
    private View VoiceRow(string id, string name, string lang, bool installed, DownloadVoice? downloadable)
    {
        var selected = ReaderSettings.Voice(bookId, language) == id;
        var installedVoice = downloadable is not null && installed
            ? VoiceCatalogStore.Current.InstalledVoice(downloadable.Id) : null;
        // Only an installed catalog voice has a measurement to read.
        var performance = installedVoice is null ? null :
            VoicePerformanceCheck.Read(installedVoice, DevicePerformanceKey, 4);
        var pocketOptimization = PocketVoiceOptimization.Read(installedVoice);
        // Pocket optimization overrides the measured state below.
        var performanceState = pocketOptimization is not null ? VoicePerformanceState.Usable
            : !VoicePerformanceCheck.Required(downloadable) ? VoicePerformanceState.NotRequired
            : checkingVoice == downloadable!.Id ? VoicePerformanceState.Checking
            : performance is null ? VoicePerformanceState.Unknown
            : performance.Supported ? VoicePerformanceState.Usable
            : VoicePerformanceState.Discouraged;
        // Unknown and Checking are not ready, so clicking an already selected voice in those
        // states starts the measurement again.
        var ready = performanceState is VoicePerformanceState.NotRequired
            or VoicePerformanceState.Usable or VoicePerformanceState.Discouraged;
        // Same priority as the state above. A stored unsupported result shows its own message, and
        // only otherwise is the per-voice message from performanceErrors used.
        var performanceError = pocketOptimization is not null
            ? (pocketOptimization.RecommendedSpeed ? null : UiText.Get("PerformanceDiscouraged"))
            : performance is { Supported: false } ? (downloadable?.Engine == "pocket"
                ? UiText.Get("PerformanceAdvancedHint") : UiText.VoiceDeviceTooSlow)
            : (downloadable is not null && performanceErrors.TryGetValue(downloadable.Id, out var error) ? error : null);
        // A system voice only ever offers a preview.
        var action = downloadable is null ? new VoiceRowActions(VoiceAction.Preview, false)
            : VoiceRowActions.For(installed, VoiceCatalogStore.Current.HasFiles(downloadable.Id),
                failedDownloads.Contains(downloadable.Id), VoiceCatalogStore.Current.UpdateAvailable(downloadable.Id),
                performanceState);
        var detail = downloadable is null ? "" : DownloadVoiceSubtitle(downloadable, installed);
        var choice = new VoiceChoice(name, detail, compactRows, selected);
        var label = choice.Button;
        // A voice row is a selection control, not a checkbox. Keep platform
        // VoiceOver on native buttons; role-specific semantics are configured
        // in VoiceChoice without overriding the native UIButton behavior.
        label.IsEnabled = installed && (downloadable is null || ReaderPlaybackFactory.SupportsLocalVoices);
        label.HandlerChanged += (_, _) => { Ui.AlignTextLeft(label); Ui.SetSelected(label, selected); };
        choices[id] = label;
        var state = downloadable is not null ? ". " + (installed ? UiText.Installed : UiText.NotDownloaded) : "";
        SemanticProperties.SetDescription(label, name + ". " + detail + state + ". " + (selected ? UiText.Selected : UiText.NotSelected)
            + (performanceError is null ? "" : ". " + performanceError));
        SemanticProperties.SetHint(label, installed ? UiText.SelectVoice : null);
        label.Clicked += async (_, _) =>
        {
            // A selected voice that is ready does nothing; a selected voice that still needs a
            // check runs UseVoiceAsync to measure it.
            if (busy || label.IsEnabled == false || (selected && ready)) return;
            await UseVoiceAsync(id, lang, downloadable, false);
        };
        var previewButton = Ui.Icon("play.fill", UiText.Format(UiText.PreviewVoice, name), async () => await UseVoiceAsync(id, lang, downloadable, true));
        previewButton.IsEnabled = installed && (downloadable is null || ReaderPlaybackFactory.SupportsLocalVoices);
        // The whole row is disabled while its voice is being checked.
        var row = new Grid { Padding = new Thickness(0, 8), IsEnabled = !action.IsChecking,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(48), new ColumnDefinition(48) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) } };
        row.Add(choice);
        if (performanceError is not null)
        {
            // Keep a helper-row control outside the action controls, so VoiceOver
            // gets the already combined remove/download/retry/update description.
            var hint = new Label { Text = performanceError, FontSize = 15, Margin = new Thickness(8, 0, 8, 4) };
            row.Add(hint, 0, 1);
            // The hint sits in the second row and spans all three columns, so long messages wrap
            // under the buttons.
            Grid.SetColumnSpan(hint, 3);
        }
        if (downloadable is null)
        {
            row.Add(previewButton, 1, 0);
            actions[id] = previewButton;
        }
        if (downloadable is not null)
        {
            var actionHost = new ContentView { WidthRequest = 48, HeightRequest = 48 };
            row.Add(actionHost, 1, 0);
            ImageButton? removeButton = null;
            // Each action state maps to one control. Update, retry and download all call the
            // install path, and RemoveIncomplete calls the remove path.
            actionHost.Content = action.Primary switch
            {
                VoiceAction.Preview => previewButton,
                VoiceAction.None => null,
                VoiceAction.Checking => new ActivityIndicator { IsRunning = true, WidthRequest = 32, HeightRequest = 32 },
                VoiceAction.Update => Ui.Icon("arrow.down.circle", UiText.Format(UiText.UpdateVoice, name), () => InstallAsync(false)),
                VoiceAction.RemoveIncomplete => Ui.Icon("trash", UiText.Format(UiText.RemoveIncomplete, name), () => InstallAsync(true)),
                VoiceAction.Retry => Ui.Icon("arrow.clockwise.circle", UiText.Format(UiText.RetryVoice, name), () => InstallAsync(false)),
                _ => Ui.Icon("arrow.down.circle", UiText.Format(UiText.DownloadVoice, name), () => InstallAsync(false))
            };
            if (actionHost.Content is ImageButton actionButton)
            {
                // Partial files of the selected voice cannot be removed from this row.
                if (action.Primary == VoiceAction.RemoveIncomplete) actionButton.IsEnabled = !selected;
                actions[id] = actionButton;
            }
            if (action.ShowRemove)
            {
                removeButton = Ui.Icon("trash", UiText.Format(UiText.RemoveVoice, name), () => InstallAsync(true));
                removeButton.IsEnabled = !selected;
                row.Add(removeButton, 2, 0);
            }
            // Installs, updates or removes this row's catalog voice. It holds the busy flag and
            // its own request id, and it re-renders only if no newer request has started.
            async void InstallAsync(bool remove)
            {
                if (busy) return;
                var request = ++voiceRequest;
                // Cancels any measurement first, so the model files are not in use while they are
                // replaced or deleted.
                await CancelPerformanceAsync();
                if (!CurrentVoiceRequest(request)) return;
                SetBusy(true);
                Ui.Announce(UiText.PreparingVoice);
                if (removeButton is not null) removeButton.IsVisible = false;
                actionHost.Content = new ActivityIndicator { IsRunning = true, WidthRequest = 32, HeightRequest = 32 };
                try
                {
                    // The request was already taken above, so the pause does not bump the counter
                    // again.
                    await PauseForAction(cancelPerformance: false);
                    // A local synthesis/playback call may still be in flight.
                    // Wait until it returns before the engine is unloaded.
                    await preview.UnloadPiperAsync();
                    if (remove)
                    {
                        // Removing the selected voice is refused here, even though its button is
                        // already disabled. The finally block still re-renders the row.
                        if (ReaderSettings.Voice(bookId, language) == id) return;
                        // Never delete model files while TTS is still loading/speaking them.
                        await VoiceCatalogStore.Current.RemoveAsync(downloadable!.Id);
                        // Deletes the stored measurement so a later reinstall is measured again.
                        VoicePerformanceCheck.Forget(installedVoice ?? downloadable!, DevicePerformanceKey);
                        performanceErrors.Remove(downloadable!.Id);
                    }
                    else
                    {
                        var bar = new ProgressBar { WidthRequest = 40, VerticalOptions = LayoutOptions.Center };
                        // Progress reports arrive on the UI thread. The download stage shows a bar
                        // and its percentage; every other stage shows a spinner.
                        var progress = new Progress<(string Stage, double Fraction)>(p =>
                        {
                            if (closed) return;
                            var caption = p.Stage == "Download" ? UiText.Format(UiText.DownloadProgress, p.Fraction) : UiText.PreparingVoice;
                            choice.SetCaption(name, caption);
                            SemanticProperties.SetDescription(label, name + ". " + caption);
                            if (p.Stage == "Download")
                            {
                                // The fraction is clamped to 0–1 before it is shown on the bar.
                                bar.Progress = Math.Clamp(p.Fraction, 0, 1);
                                actionHost.Content = bar;
                            }
                            else if (actionHost.Content is not ActivityIndicator)
                                actionHost.Content = new ActivityIndicator { IsRunning = true, WidthRequest = 32, HeightRequest = 32 };
                        });
                        await VoiceCatalogStore.Current.InstallAsync(downloadable!.Id, progress, lifetime.Token);
                        // After an update the old measurement no longer matches the new files, so
                        // it is discarded.
                        if (installedVoice is not null)
                            VoicePerformanceCheck.Forget(installedVoice, DevicePerformanceKey);
                        var installed = VoiceCatalogStore.Current.InstalledVoice(downloadable!.Id)
                            ?? throw new FileNotFoundException(UiText.VoiceFilesMissing);
                        // Clears busy before measuring, so the panel is usable and the row can
                        // show its checking state during the measurement.
                        SetBusy(false);
                        await MeasureVoiceAsync(installed, request);
                    }
                    // Success on either path clears the retry state for this voice.
                    failedDownloads.Remove(downloadable!.Id);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    PlaybackLog.WriteException("VoicePage.caught", ex);
                    // Any failure marks the voice, so its row offers a retry action next time.
                    failedDownloads.Add(downloadable!.Id);
                    if (!closed) await ErrorAlert.DisplayErrorAsync(Presentation, UiText.VoiceUnavailable, ex.Message, UiText.OK, ex);
                }
                finally
                {
                    // A newer request owns the busy flag and the rendering, so this install does
                    // not touch them.
                    if (CurrentVoiceRequest(request))
                    {
                        SetBusy(false);
                        focusVoice = id;
                        Render();
                    }
                }
            }
        }
        return row;
    }

    private static string DownloadVoiceName(DownloadVoice voice)
    {
        // Strips the 7-character "Kokoro " prefix from Kokoro voice names, so "Kokoro Bella" shows
        // as "Bella".
        return voice.Engine == "kokoro" && voice.Name.StartsWith("Kokoro ", StringComparison.Ordinal)
            ? voice.Name[7..]
            : voice.Name;
    }

    private static string VoiceEngineName(DownloadVoice voice)
        => voice.Engine switch { "pocket" => UiText.PocketEngine, "kokoro" => UiText.KokoroEngine, _ => UiText.PiperEngine };

    private static string DownloadVoiceSubtitle(DownloadVoice voice, bool installed)
    {
        var engine = VoiceEngineName(voice);
        if (installed) return engine;
        // Interrupted downloads are real files inside Application Support for
        // the user's account. Show them as a quiet secondary state rather than
        // making restart/logout appear to have deleted them.
        if (VoiceCatalogStore.Current.HasFiles(voice.Id))
            return engine + " · " + UiText.IncompleteArchive;
        // Shows the download size in decimal megabytes, so 63,200,000 bytes reads as "63.2 MB".
        return $"{engine} · {VoiceCatalogStore.Current.DownloadSize(voice) / 1_000_000.0:0.0} MB";
    }
}
