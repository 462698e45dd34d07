/*
 * Sorts WebView navigation targets into the page's own document loads and the two signal URLs,
 * comparing signals after trailing slashes are trimmed.
 */
namespace LanriRix.Maui;

using System;

internal static class StartupNavigation
{
    public static bool IsDocument(string? url) =>
        string.IsNullOrEmpty(url) || url == "about:blank"
        || url.StartsWith("data:", StringComparison.Ordinal)
        || (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile);

    public static bool IsCompletion(string? url) => url?.TrimEnd('/') == StartupDocument.CompletedUrl;

    public static bool IsStarted(string? url) => url?.TrimEnd('/') == StartupDocument.StartedUrl;
}
