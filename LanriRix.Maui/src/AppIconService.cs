/*
 * Sets the native window icon through the WinUI AppWindow. Refresh reapplies the icon when a
 * window's handler changes, when it is activated, and for all windows on a theme change.
 * SelectAsync applies a new choice and then saves it. Both paths run one at a time through the
 * changes semaphore and raise Changed after they succeed. The icon used is the stored choice, or
 * the theme's automatic choice when nothing is stored.
 */
namespace LanriRix.Maui;

internal static class AppIconService
{
    /// <summary>
    /// Process-wide. It is set on the first Attach that finds Application.Current, so the theme
    /// handler is added only once.
    /// </summary>
    static bool observingTheme;
    public static event System.Action? Changed;

    static bool Dark => Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

    public static void Attach(Microsoft.Maui.Controls.Window window)
    {
        window.HandlerChanged += Refresh;
        window.Activated += Refresh;
        if (!observingTheme && Microsoft.Maui.Controls.Application.Current is { } app)
        {
            observingTheme = true;
            app.RequestedThemeChanged += (_, _) =>
            {
                foreach (var installed in app.Windows) Refresh(installed, System.EventArgs.Empty);
            };
        }
    }

    static async void Refresh(object? sender, System.EventArgs args)
    {
        // Windows without a handler are skipped, because ApplyNativeAsync would throw for them.
        if (sender is not Microsoft.Maui.Controls.Window { Handler: not null } window) return;
        await changes.WaitAsync();
        try
        {
            await ApplyNativeAsync(AppIconPreference.SelectedId, Dark, window);
            Changed?.Invoke();
        }
        catch (System.Exception error)
        {
            // Refresh errors are only logged. Errors from SelectAsync reach its caller, because
            // that method has no catch.
            PlaybackLog.WriteException("app-icon.restore.failed", error);
        }
        finally
        {
            changes.Release();
        }
    }

    public static async System.Threading.Tasks.Task SelectAsync(
        string id,
        Microsoft.Maui.Controls.Window window)
    {
        await changes.WaitAsync();
        try
        {
            await AppIconPreference.SelectAsync(
                    id,
                    selected => ApplyNativeAsync(selected, Dark, window));
            Changed?.Invoke();
        }
        finally
        {
            changes.Release();
        }
    }

    static System.Threading.Tasks.Task ApplyNativeAsync(
        string? selected,
        bool dark,
        Microsoft.Maui.Controls.Window window)
    {
        // For example, with nothing stored and a dark theme the id is "book_face_black", loaded
        // from AppIcons\book_face_black.ico under the base directory.
        string id = selected ?? AppIconChoices.Automatic(dark);
        if (window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native)
            throw new System.InvalidOperationException("Application window unavailable");
        native.AppWindow.SetIcon(
            System.IO.Path.Combine(System.AppContext.BaseDirectory, "AppIcons", id + ".ico"));
        // The work is synchronous and is wrapped as a completed task to fit the apply delegate.
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// One slot, so at most one icon apply runs at a time.
    /// </summary>
    static readonly System.Threading.SemaphoreSlim changes = new(1, 1);
}
