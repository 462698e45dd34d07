/*
 * Creates the native WebView2 control for the MAUI web view and writes one log entry when its
 * Chromium core finishes initializing. It records either the exception, the runtime version, or a
 * missing core, each with a short handler and settings string.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.UI.Xaml.Controls.WebView2;
using Windows.Foundation;

namespace LanriRix.Maui;

// The handler is subclassed only to surface the runtime version the native
// Chromium host reports, so a missing WebView2 Runtime is something the
// operator reads in the log rather than something that happens silently.
internal class WindowsWebViewHandler : WebViewHandler
{
    public WindowsWebViewHandler()
    {
    }

    /// <summary>
    /// Passes custom property and command mappers to the base handler for derived handlers.
    /// </summary>
    protected WindowsWebViewHandler(
        Microsoft.Maui.IPropertyMapper mapper,
        Microsoft.Maui.CommandMapper commands)
        : base(mapper, commands)
    {
    }

    protected override WebView2Control CreatePlatformView()
    {
        WebView2Control control = new WebView2Control();
        // Subscribing before returning the control makes sure the one-time initialization event is
        // not missed.
        control.CoreWebView2Initialized += OnInitialized;
        return control;
    }

    void OnInitialized(WebView2Control sender, CoreWebView2InitializedEventArgs args)
    {
        // Built before the outcome is checked, so that every log entry below carries the same
        // handler name and core flag.
        string settings = $"handler={GetType().Name};coreAvailable={sender.CoreWebView2 is not null}";
        Exception? error = args.Exception;
        if (error is not null)
        {
            PlaybackLog.WriteException(
                "windows.webview.initialize.failed",
                error,
                0,
                -1,
                settings,
                "OnInitialized");
            return;
        }

        CoreWebView2? core = sender.CoreWebView2;
        if (core is not null)
        {
            PlaybackLog.Write(
                "windows.webview.initialized",
                0,
                -1,
                null,
                $"{settings};runtime={core.Environment.BrowserVersionString}");
            return;
        }
        // The event reported no exception, yet no core is present; this case is logged separately
        // under a fixed reason.
        PlaybackLog.Write(
            "windows.webview.initialize.failed",
            0,
            -1,
            "MissingNativeCore",
            settings);
    }

    protected override void DisconnectHandler(object platformView)
    {
        ((WebView2Control)platformView).CoreWebView2Initialized -= OnInitialized;
        // The event is unsubscribed before the base teardown, so a disconnected view no longer
        // calls back into this handler.
        base.DisconnectHandler(platformView);
    }
}
