/*
 * Page extension that writes a ui.error.shown log record before displaying the alert.
 */
namespace LanriRix.Maui;

// Log every user-facing failure together with its request context,
// then show the alert.
internal static class ErrorAlert
{
    internal static Task DisplayErrorAsync(this Page page, string title, string message,
        string cancel, Exception? error = null)
    {
        // Without an exception, the current request context is described instead.
        var request = error == null ? ErrorContext.DescribeCurrent() : ErrorContext.Describe(error);
        PlaybackLog.Write("ui.error.shown", 0L, -1, "UserVisibleFailure",
            $"request={request};title={SingleLine(title)};message={SingleLine(message)}");
        return page.DisplayAlertAsync(title, message, cancel);
    }

    /// <summary>
    /// Escapes line breaks so each record stays on one log line.
    /// </summary>
    private static string SingleLine(string text) =>
        text.Replace("\r", "\\r").Replace("\n", "\\n");
}
