/*
 * Shows the startup animation in a WebView while the app's root page is built, then puts that
 * root, or a beta-expired page, into the window. The constructor starts loading the document.
 * OnAppearing waits for the animation to begin before calling createRoot, then waits for both the
 * animation and the main page's preparation. Navigation handlers turn the script's signal URLs
 * into the two TaskCompletionSources. Retire runs once, from the finally block, OnDisappearing or
 * window destruction, and cancels and detaches everything.
 */
namespace LanriRix.Maui;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

internal sealed class StartupPage : ContentPage
{
    readonly WebView animation = new();
    readonly Func<(Page Root, MainPage MainPage)> createRoot;
    /// <summary>
    /// Asynchronous continuations keep a completion raised inside a WebView event handler from
    /// running the rest of OnAppearing inline.
    /// </summary>
    readonly TaskCompletionSource visualFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource visualStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Task documentLoading;
    readonly CancellationTokenSource lifetime = new();
    readonly Stopwatch startupElapsed = Stopwatch.StartNew();
    /// <summary>
    /// started stops a later appearance from rerunning the sequence, and retired makes Retire run
    /// only once.
    /// </summary>
    bool started;
    bool retired;
    Window? startupWindow;

    public StartupPage(Func<(Page Root, MainPage MainPage)> createRoot)
    {
        this.createRoot = createRoot;
        this.SetAppThemeColor(BackgroundColorProperty, Colors.White, Colors.Black);
        animation.SetAppThemeColor(BackgroundColorProperty, Colors.White, Colors.Black);
        SemanticProperties.SetDescription(this, UiText.LoadingLibrary);
        AutomationProperties.SetIsInAccessibleTree(animation, false);
        animation.Navigating += OnNavigating;
        animation.Navigated += OnNavigated;
        Content = animation;
        // Loading starts before the page appears, so the source may already be assigned when
        // ShowAnimationAsync waits on it.
        documentLoading = LoadDocumentAsync(lifetime.Token);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (started) return;
        started = true;
        PlaybackLog.WriteDeferred("startup.page.appeared", 0, -1, null, $"pageElapsedMs={startupElapsed.ElapsedMilliseconds}");
        var window = Window;
        startupWindow = window;
        if (window is not null) window.Destroying += OnWindowDestroying;
        var cancellation = lifetime.Token;
        Page? prepared = null;
        try
        {
            var visual = ShowAnimationAsync(cancellation);
            // The root is built only after the animation signals a start or ShowAnimationAsync
            // returns, including when it gives up.
            await Task.WhenAny(visualStarted.Task, visual);
            cancellation.ThrowIfCancellationRequested();
            var (root, main) = createRoot();
            prepared = root;
            await Task.WhenAll(visual, main.PrepareForStartupAsync());
            // The window is switched only while this page still holds it and the page hasn't been
            // retired.
            if (cancellation.IsCancellationRequested || window?.Page != this) return;
            window.Page = App.Beta.IsExpired(DateTimeOffset.UtcNow) ? new BetaExpiredPage() : root;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            PlaybackLog.WriteException("StartupPage.caught", exception, 0, -1, null, nameof(OnAppearing));
            PlaybackLog.Write("startup.failed", 0, -1, exception.GetType().Name);
            if (!cancellation.IsCancellationRequested && window?.Page == this)
            {
                // When the root was already built, a later failure still shows it, and the alert
                // appears only when no root exists.
                if (prepared is not null) window.Page = prepared;
                else await ErrorAlert.DisplayErrorAsync(this, UiText.Error, exception.Message, UiText.OK, exception);
            }
        }
        finally { Retire(); }
    }

    /// <summary>
    /// Waits up to 6 s for the document, up to 6 s more for a start or finish signal, then up to 5
    /// s for finish. Timeouts and load errors are logged and swallowed so startup goes on without
    /// the animation, and only cancellation from Retire propagates.
    /// </summary>
    async Task ShowAnimationAsync(CancellationToken cancellation)
    {
        try
        {
            await documentLoading.WaitAsync(StartupDocument.LoadTimeout, cancellation);
            await Task.WhenAny(visualStarted.Task, visualFinished.Task).WaitAsync(StartupDocument.LoadTimeout, cancellation);
            await visualFinished.Task.WaitAsync(StartupDocument.VisualTimeout, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            PlaybackLog.WriteException("StartupPage.caught", exception, 0, -1, null, nameof(ShowAnimationAsync));
            PlaybackLog.Write("startup.animation.unavailable", 0, -1, exception.GetType().Name);
        }
    }

    async Task LoadDocumentAsync(CancellationToken cancellation)
    {
        await using var stream = typeof(StartupPage).Assembly.GetManifestResourceStream("StartupAnimation")
            ?? throw new InvalidDataException("Startup artwork is missing");
        using var reader = new StreamReader(stream);
        var svg = await reader.ReadToEndAsync(cancellation);
        cancellation.ThrowIfCancellationRequested();
        animation.Source = new HtmlWebViewSource
        {
            Html = StartupDocument.Create(svg, Application.Current?.RequestedTheme == AppTheme.Dark)
        };
        PlaybackLog.WriteDeferred("startup.document.assigned", 0, -1, null, $"pageElapsedMs={startupElapsed.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Lets the page's own document load and cancels every other navigation, resolving the matching
    /// task from a signal URL. A start signal is ignored after retirement.
    /// </summary>
    void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        var document = StartupNavigation.IsDocument(e.Url);
        var complete = StartupNavigation.IsCompletion(e.Url);
        var begin = StartupNavigation.IsStarted(e.Url);
        PlaybackLog.Write("startup.navigation", 0, -1, null, $"document={document};started={begin};complete={complete}");
        if (document) return;
        e.Cancel = true;
        if (complete) visualFinished.TrySetResult();
        else if (begin && !retired && visualStarted.TrySetResult())
            PlaybackLog.WriteDeferred("startup.animation.started", 0, -1, null, $"pageElapsedMs={startupElapsed.ElapsedMilliseconds}");
    }

    void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        PlaybackLog.Write("startup.document.loaded", 0, -1, null, $"result={e.Result}");
        // A failed load completes the visual, so the waits end now instead of at their timeout.
        if (e.Result != WebNavigationResult.Success) visualFinished.TrySetResult();
    }

    protected override void OnDisappearing()
    {
        // Retires only when the page has been replaced, so disappearing while still the window's
        // page keeps the sequence alive.
        if (Window?.Page != this) Retire();
        base.OnDisappearing();
    }

    void OnWindowDestroying(object? sender, EventArgs e) => Retire();

    /// <summary>
    /// The token is cancelled first so awaiting code observes cancellation, then both tasks are
    /// cancelled, the handlers detached, the source cleared and the handler disconnected. The token
    /// source is disposed last.
    /// </summary>
    void Retire()
    {
        if (retired) return;
        retired = true;
        if (startupWindow is not null) startupWindow.Destroying -= OnWindowDestroying;
        lifetime.Cancel();
        visualFinished.TrySetCanceled();
        visualStarted.TrySetCanceled();
        animation.Navigating -= OnNavigating;
        animation.Navigated -= OnNavigated;
        animation.Source = null;
        animation.Handler?.DisconnectHandler();
        lifetime.Dispose();
    }
}
