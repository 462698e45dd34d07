/*
 * Creates the app's window and retires it once the BetaLifetime reports expiry. At creation the
 * window gets BetaExpiredPage if already expired, otherwise a StartupPage built from
 * CreateRootPage. Every Activated and Resumed event re-checks expiry through Expire: it disables
 * the current page, calls CloseReader and StopPreview on matching pages found by Pages, pops
 * modals and installs BetaExpiredPage. The first activation of a window that is not expired starts
 * the voice catalog update, at most once per App instance.
 */
using System.Collections.Generic;

namespace LanriRix.Maui;

public partial class App : Microsoft.Maui.Controls.Application
{
    /// <summary>
    /// Built once from the app assembly and shared by every window and check.
    /// </summary>
    internal static readonly BetaLifetime Beta =
        BetaLifetime.FromAssembly(typeof(App).Assembly);
    /// <summary>
    /// An instance field rather than a per-window local, so a second window does not start the
    /// catalog update again.
    /// </summary>
    bool voiceUpdatesStarted;

    public App()
    {
        InitializeComponent();
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(
        Microsoft.Maui.IActivationState activationState)
    {
        // Expiry is only decided here when the window is created; Expire handles expiry that
        // happens while the window is open.
        Microsoft.Maui.Controls.Page root = Beta.IsExpired(System.DateTimeOffset.UtcNow)
            ? new BetaExpiredPage()
            : new StartupPage(CreateRootPage);
        Microsoft.Maui.Controls.Window window = new(root) { Title = "Leggio Voice Reader" };
        // Captured by Expire, so each window has its own flag; it stays set because the page is
        // replaced afterwards anyway.
        bool expiring = false;
        AppIconService.Attach(window);
        window.Activated += Expire;
        // Expire is subscribed first and runs synchronously until its first await. So when no
        // modal needs popping, BetaExpiredPage is already in place when UpdateVoicesOnStartup
        // checks the page.
        window.Activated += UpdateVoicesOnStartup;
        window.Resumed += Expire;
        async void Expire(object? sender, System.EventArgs args)
        {
            // The flag blocks a second run while the first is still awaiting modal pops, for
            // example when Activated and Resumed both fire.
            if (expiring || window.Page is BetaExpiredPage || !Beta.IsExpired(System.DateTimeOffset.UtcNow)) return;
            expiring = true;
            var root = window.Page;
            try
            {
                if (root is not null)
                {
                    // Disabling the root blocks input while readers and previews are shut down.
                    root.IsEnabled = false;
                    foreach (var page in Pages(root))
                    {
                        if (page is ReaderPage reader) reader.CloseReader();
                        if (page is VoicePage voices) voices.StopPreview();
                    }
                    // Pops without animation until the modal stack is empty.
                    while (root.Navigation.ModalStack.Count > 0)
                        await root.Navigation.PopModalAsync(false);
                }
            }
            catch (System.Exception error)
            {
                // Failures are logged only. The finally block still swaps in the expired page.
                PlaybackLog.WriteException("App.xaml.caught", error);
                PlaybackLog.Write("beta.retire.failed", 0, -1, error.GetType().Name);
            }
            finally
            {
                window.Page = new BetaExpiredPage();
                PlaybackLog.Write("beta.expired", 0, -1);
            }
        }

        void UpdateVoicesOnStartup(object? sender, System.EventArgs args)
        {
            if (voiceUpdatesStarted || window.Page is BetaExpiredPage) return;
            voiceUpdatesStarted = true;
            _ = VoiceCatalogStore.Current.UpdateOnStartupAsync();
        }

        return window;
    }

    /// <summary>
    /// Lazy depth-first walk over every page reachable from root: navigation and modal stacks, a
    /// Shell's current page, a FlyoutPage's flyout and detail, and a TabbedPage's children. The
    /// seen set yields each page once, even though a page's navigation stack can contain the page
    /// itself.
    /// </summary>
    private static IEnumerable<Microsoft.Maui.Controls.Page> Pages(Microsoft.Maui.Controls.Page root)
    {
        Stack<Microsoft.Maui.Controls.Page> pending = new();
        HashSet<Microsoft.Maui.Controls.Page> seen = new();
        pending.Push(root);
        while (pending.TryPop(out var page))
        {
            if (!seen.Add(page)) continue;
            yield return page;
            foreach (var stacked in page.Navigation.NavigationStack.Concat(page.Navigation.ModalStack))
                pending.Push(stacked);
            if (page is Microsoft.Maui.Controls.Shell shell && shell.CurrentPage is { } current)
                pending.Push(current);
            if (page is Microsoft.Maui.Controls.FlyoutPage split)
            {
                pending.Push(split.Flyout);
                pending.Push(split.Detail);
            }
            if (page is Microsoft.Maui.Controls.TabbedPage tabs)
                foreach (var tab in tabs.Children) pending.Push(tab);
        }
    }

    /// <summary>
    /// Passed to StartupPage as a factory. It returns the shell and the shell's Library page.
    /// </summary>
    private static (Microsoft.Maui.Controls.Page Page, MainPage Library) CreateRootPage()
    {
        DesktopReaderShell shell = new();
        return (shell, shell.Library);
    }
}
