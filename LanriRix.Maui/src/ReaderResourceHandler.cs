/*
 * Answers the reader page's requests to the resource store's origin in memory. The request hook is
 * added only after the control's CoreWebView2 has initialized, because there is no core to filter
 * on before that. Disconnecting removes both subscriptions, so a detached control no longer
 * reaches this handler.
 */
using Microsoft.Maui.Handlers;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.UI.Xaml.Controls.WebView2;

namespace LanriRix.Maui;

/// <summary>
/// Serves the reader page's requests to its own origin from the ReaderWebView's resource store,
/// through WebView2's resource-request hook.
/// </summary>
internal sealed class ReaderResourceHandler : WindowsWebViewHandler
{
    /// <summary>
    /// Maps every ReaderWebView to this handler, so Configure must run while the app registers its
    /// handlers.
    /// </summary>
    public static void Configure(IMauiHandlersCollection handlers) =>
        handlers.AddHandler<ReaderWebView, ReaderResourceHandler>();

    protected override void ConnectHandler(object platformView)
    {
        base.ConnectHandler(platformView);
        ((WebView2Control)platformView).CoreWebView2Initialized += OnInitialized;
    }

    protected override void DisconnectHandler(object platformView)
    {
        var control = (WebView2Control)platformView;
        control.CoreWebView2Initialized -= OnInitialized;
        if (control.CoreWebView2 is { } core) core.WebResourceRequested -= OnRequested;
        base.DisconnectHandler(platformView);
    }

    void OnInitialized(WebView2Control sender, CoreWebView2InitializedEventArgs args)
    {
        // After a failed initialization no filter is added, so no request reaches the store.
        if (args.Exception is not null || sender.CoreWebView2 is not { } core) return;
        core.AddWebResourceRequestedFilter(ReaderWebResourceStore.Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnRequested;
    }

    void OnRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // A request the store does not answer, such as one for a settled operation, gets 404.
        args.Response = VirtualView is ReaderWebView reader &&
            reader.ReaderResources.TryRead(args.Request.Uri, out byte[] data, out string contentType)
            ? Response(sender, 200, "OK", data, contentType)
            : Response(sender, 404, "Not Found", [], "text/plain");
    }

    /// <summary>
    /// Each body is wrapped in a memory stream and marked no-store, so the page asks the store
    /// again instead of reusing a copy. Every content type is labelled UTF-8.
    /// </summary>
    static CoreWebView2WebResourceResponse Response(CoreWebView2 core, int status, string reason, byte[] data,
        string contentType) =>
        core.Environment.CreateWebResourceResponse(new MemoryStream(data).AsRandomAccessStream(), status, reason,
            $"Content-Type: {contentType}; charset=utf-8\nCache-Control: no-store");
}
