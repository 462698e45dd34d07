// Stand-in for the MAUI Windows platform's WebView part: what MAUI's Windows WebViewHandler does
// over its WebView2 (Source loaded as a URL or HTML, NavigationStarting to Navigating with Cancel
// honoured, NavigationCompleted to Navigated, EvaluateJavaScriptAsync through ExecuteScriptAsync,
// Reload, GoBack, the control closed when the handler goes), appended to WebViewHandler's static
// mappers, so the app's own handlers (WindowsWebViewHandler, ReaderResourceHandler) run as on
// Windows. WebViews on screen get their registered handler; the browser is chromium (Browser.cs).
using System.Runtime.CompilerServices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Leggio.Host;

static class WebViews
{
    static readonly ConditionalWeakTable<WebView2, Connection> connections = new();
    static readonly List<Connection> open = new();

    public static void Install(UiThread ui)
    {
        WebView2.Engine = _ => new BrowserEngine(ui);
        WebViewHandler.Mapper.AppendToMapping(nameof(IWebView.Source), (handler, view) => Connect(handler)?.Load(view));
        WebViewHandler.CommandMapper.AppendToMapping(nameof(IWebView.EvaluateJavaScriptAsync), (handler, view, arg) =>
        {
            if (arg is EvaluateJavaScriptAsyncRequest request) Connect(handler)?.Evaluate(request);
        });
        WebViewHandler.CommandMapper.AppendToMapping(nameof(IWebView.Eval), (handler, view, arg) =>
        {
            if (arg is string script) Connect(handler)?.Evaluate(new EvaluateJavaScriptAsyncRequest(script));
        });
        WebViewHandler.CommandMapper.AppendToMapping(nameof(IWebView.Reload), (handler, view, arg) => Connect(handler)?.Reload());
        WebViewHandler.CommandMapper.AppendToMapping(nameof(IWebView.GoBack), (handler, view, arg) => Connect(handler)?.GoBack());
        // Focus: the control takes it, as a shown WebView2 does (the request is answered).
        WebViewHandler.CommandMapper.AppendToMapping(nameof(IView.Focus), (handler, view, arg) => (arg as FocusRequest)?.TrySetResult(true));
    }

    static Connection? Connect(IWebViewHandler handler) =>
        handler.PlatformView is WebView2 control ? connections.GetValue(control, _ => new Connection(handler, control)) : null;

    /// <summary>
    /// A WebView whose page has left the window (a closed book's reader) gives up its browser
    /// page, as the platform tears down the views of a page it no longer shows. On the UI thread.
    /// </summary>
    public static void Sweep()
    {
        foreach (var gone in open.Where(connection => connection.Detached).ToList()) gone.Close();
    }

    /// <summary>The size the layout gives a WebView: the browser page's viewport (Browser.cs).</summary>
    static readonly Rect Viewport = new(0, 0, 800, 600);

    /// <summary>
    /// A WebView on screen gets the handler the app registered for it, as the platform gives every
    /// shown view one, and its size (the host lays out no other view).
    /// </summary>
    public static void Attach(WebView view)
    {
        if (view.Handler is not null || AppHost.Window?.Handler?.MauiContext is not { } context) return;
        try
        {
            view.ToHandler(context);
            ((IView)view).Arrange(Viewport);
        }
        catch (Exception error) { Output.Unhandled(error); }
    }

    public static BrowserEngine? Engine(WebView view) =>
        (view.Handler?.PlatformView as WebView2)?.BrowserEngine as BrowserEngine;

    /// <summary>The screen's line for a WebView: its address and state, then the text it shows first.</summary>
    public static (string Line, string[] Text) Describe(WebView view)
    {
        if (view.Handler?.PlatformView is not WebView2 control) return ("(no handler)", []);
        if (control.BrowserEngine is not BrowserEngine engine) return ("(no browser)", []);
        engine.SeenAt = DateTime.UtcNow;
        var url = engine.Url.StartsWith("data:", StringComparison.Ordinal) ? "(html)" : engine.Url;
        var font = engine.Shown.Font.Length > 0 ? $" (text {engine.Shown.Font})" : "";
        var spoken = engine.Shown.Spoken.Length > 0 ? $" (spoken: {engine.Shown.Spoken})" : "";
        return ($"{url} {engine.State}{font}{spoken}", engine.Shown.Lines.Select(line => line.Length > 100 ? line[..99] + "…" : line).ToArray());
    }

    /// <summary>One handler's WebView2, joined to its virtual view as MAUI's Windows WebViewHandler joins them.</summary>
    sealed class Connection : IWebViewDelegate
    {
        readonly IWebViewHandler handler;
        readonly WebView2 control;
        readonly Element? view;
        WebNavigationEvent navigation = WebNavigationEvent.NewPage;

        public Connection(IWebViewHandler handler, WebView2 control)
        {
            this.handler = handler;
            this.control = control;
            control.NavigationStarting += OnNavigationStarting;
            control.NavigationCompleted += OnNavigationCompleted;
            view = handler.VirtualView as Element;
            if (view is not null) view.HandlerChanged += OnHandlerChanged;
            open.Add(this);
            _ = Start();
        }

        public bool Detached => view is not VisualElement { Window: not null };

        async Task Start()
        {
            try { await control.EnsureCoreWebView2Async(); }
            catch (Exception error) { Console.Error.WriteLine("[browser] WebView2 did not start: " + error.Message); }
        }

        void OnHandlerChanged(object? sender, EventArgs e)
        {
            if (!ReferenceEquals(view?.Handler, handler)) Close();
        }

        public void Close()
        {
            open.Remove(this);
            if (view is not null) view.HandlerChanged -= OnHandlerChanged;
            control.NavigationStarting -= OnNavigationStarting;
            control.NavigationCompleted -= OnNavigationCompleted;
            control.Close();
        }

        public void Load(IWebView view) => view.Source?.Load(this);

        public void LoadHtml(string? html, string? baseUrl)
        {
            if (html is not null) control.NavigateToString(html);
        }

        public void LoadUrl(string? url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) control.Source = uri;
        }

        void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (handler.VirtualView is not { } view || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) return;
            args.Cancel = view.Navigating(navigation, uri.AbsoluteUri);
            if (args.Cancel) navigation = WebNavigationEvent.NewPage;
        }

        void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (handler.VirtualView is not { } view) return;
            view.CanGoBack = sender.CanGoBack;
            var result = args.IsSuccess ? WebNavigationResult.Success
                : args.WebErrorStatus == CoreWebView2WebErrorStatus.Timeout ? WebNavigationResult.Timeout
                : args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled ? WebNavigationResult.Cancel
                : WebNavigationResult.Failure;
            view.Navigated(navigation, sender.Source?.AbsoluteUri ?? "", result);
            navigation = WebNavigationEvent.NewPage;
        }

        public async void Evaluate(EvaluateJavaScriptAsyncRequest request)
        {
            try { request.TrySetResult(await control.ExecuteScriptAsync(request.Script)); }
            catch (Exception error) { request.TrySetException(error); }
        }

        public void Reload()
        {
            navigation = WebNavigationEvent.Refresh;
            control.Reload();
        }

        public void GoBack()
        {
            if (!control.CanGoBack) return;
            navigation = WebNavigationEvent.Back;
            control.GoBack();
        }
    }
}
