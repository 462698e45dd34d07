/*
 * Shows a split desktop layout with the library always in the flyout and the detail pane holding
 * either a "choose a book" placeholder or a single reader. The library page drives it through
 * callbacks: opening a book replaces the current reader, deleting the open book closes it first,
 * and benchmark toggles reach the current reader if one exists.
 */
namespace LanriRix.Maui;

public sealed class DesktopReaderShell : FlyoutPage
{
    private readonly MainPage library;

    /// <summary>
    /// Null whenever the placeholder is shown.
    /// </summary>
    private ReaderPage? reader;

    internal MainPage Library => library;

    public DesktopReaderShell()
    {
        Title = "Leggio Voice Reader";
        FlyoutLayoutBehavior = FlyoutLayoutBehavior.Split;
        IsGestureEnabled = false;

        // With no open reader, benchmark toggles complete at once and do nothing.
        library = new MainPage(
            openBook: OpenBookAsync,
            closeBookBeforeDelete: CloseBookBeforeDeleteAsync,
            benchmarkReader: active => reader?.SetPerformanceTestingAsync(active) ?? Task.CompletedTask);
        Flyout = new NavigationPage(library) { Title = UiText.Library };
        Detail = new NavigationPage(EmptyDetail()) { Title = UiText.Reader };
    }

    private async Task OpenBookAsync(BookContent book)
    {
        // The previous reader is closed before its replacement is built.
        reader?.CloseReader();
        reader = new ReaderPage(
            book,
            layout: ReaderPageLayout.DesktopDetail);
        Detail = new NavigationPage(reader) { Title = book.Title };
        await Task.CompletedTask;
    }

    private async Task CloseBookBeforeDeleteAsync(string id)
    {
        // Deleting any other book leaves the detail pane as it is.
        if (reader is null || reader.BookId != id)
            return;
        // The close starts first, and the pane switches to the placeholder before the close is
        // awaited.
        var task = reader.CloseBeforeDeletionAsync();
        reader = null;
        Detail = new NavigationPage(EmptyDetail()) { Title = UiText.Reader };
        PlaybackLog.Write("reader.deleted.closed");
        await task;
    }

    private static ContentPage EmptyDetail() => new()
    {
        Title = UiText.Reader,
        Content = new Grid
        {
            Padding = 32,
            Children =
            {
                new Label
                {
                    Text = UiText.ChooseBook,
                    FontSize = 20,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                }
            }
        }
    };
}
