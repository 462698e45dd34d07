/*
 * Imports the document named by the first command-line argument into the given page, at most once
 * per process, logging acceptance and failure and showing an error alert if opening or importing
 * throws.
 */
namespace LanriRix.Maui;

public static class WindowsOpenDocument {
    private static bool startupChecked;

    public static async Task ImportStartupFileAsync(MainPage page) {
        if (startupChecked) {
            return;
        }
        // Set before any check, so later calls return at once even when the first call found no
        // usable file.
        startupChecked = true;

        string[] args = Environment.GetCommandLineArgs();
        if (args.Length < 2) {
            return;
        }

        // Element 0 is the executable, so the document is the first real argument; any further
        // arguments are ignored.
        string? path = args[1];
        if (!SupportedDocumentTypes.Accepts(path) || !File.Exists(path)) {
            return;
        }

        PlaybackLog.Write(
            "document.share.accepted",
            0,
            -1,
            null,
            "platform=windows;extension=" + Path.GetExtension(path).ToLowerInvariant());

        try {
            await using FileStream stream = File.OpenRead(path);
            await page.ImportAsync(stream, Path.GetFileName(path));
        }
        catch (Exception error) {
            PlaybackLog.WriteException("WindowsOpenDocument.caught", error, 0, -1, null, "ImportStartupFileAsync");
            PlaybackLog.Write("document.share.failed", 0, -1, error.GetType().Name, error.Message);
            await ErrorAlert.DisplayErrorAsync(
                page,
                UiText.ImportFailed,
                error.Message,
                UiText.OK,
                error);
        }
    }
}
