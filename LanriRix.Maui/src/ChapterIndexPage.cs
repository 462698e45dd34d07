/*
 * Shows a modal list of table-of-contents entries as buttons, with a close icon above it. Tapping
 * an entry runs the caller's select callback and then pops the modal. The close icon only pops the
 * modal. Both actions run through the same ChapterIndexOperation instance, and both log any
 * failure and show it in an error alert on this page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LanriRix.Maui;

public sealed class ChapterIndexPage : ContentPage
{
    /// <summary>
    /// Shared by the chapter buttons and the close icon, so both kinds of action go through one
    /// wrapper.
    /// </summary>
    private readonly ChapterIndexOperation selection = new();

    public ChapterIndexPage(IReadOnlyList<BookTableOfContentsEntry> entries, Func<BookTableOfContentsEntry, Task> select)
    {
        Title = UiText.ChapterIndex;
        CollectionView list = new()
        {
            ItemsSource = entries,
            SelectionMode = SelectionMode.None,
            Margin = 12,
            ItemTemplate = new DataTemplate(() =>
            {
                Button button = new()
                {
                    Padding = 12,
                    FontSize = 18,
                    LineBreakMode = LineBreakMode.WordWrap,
                    BackgroundColor = Colors.Transparent
                };
                Ui.TextAction(button);
                button.SetBinding(Button.TextProperty, nameof(BookTableOfContentsEntry.Title));
                SemanticProperties.SetHint(button, UiText.GoToChapter);
                button.Clicked += async (_, _) =>
                {
                    // The CollectionView sets each button's BindingContext to its entry, and a tap
                    // on an unbound button does nothing.
                    if (button.BindingContext is not BookTableOfContentsEntry entry)
                        return;
                    await selection.RunAsync(async () =>
                    {
                        PlaybackLog.Write("chapters.select.begin", 0, -1, null, $"chapter={entry.ChapterIndex}");
                        await select(entry);
                        // The modal is popped only after select finishes, so if select throws, the
                        // page stays open and the error alert shows on it.
                        await Navigation.PopModalAsync();
                        PlaybackLog.Write("chapters.select.complete");
                    }, async error =>
                    {
                        PlaybackLog.WriteException("chapters.select.failed", error);
                        await ErrorAlert.DisplayErrorAsync(this, UiText.ChapterIndex, error.Message, UiText.OK, error);
                    });
                };
                return button;
            })
        };
        ImageButton close = Ui.Icon("xmark", UiText.Close, async () =>
            await selection.RunAsync(async () => await Navigation.PopModalAsync(), async error =>
            {
                PlaybackLog.WriteException("chapters.close.failed", error);
                await ErrorAlert.DisplayErrorAsync(this, UiText.ChapterIndex, error.Message, UiText.OK, error);
            }), 1);
        close.HorizontalOptions = LayoutOptions.End;
        close.Margin = new Thickness(12, 4);
        Grid layout = new()
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        layout.Add(close, 0, 0);
        layout.Add(list, 0, 1);
        // The panel's callback raises the close button's click, so it goes through the same
        // handler as tapping the icon.
        Content = new EscapePanel(layout, () => ((IButtonController)close).SendClicked());
    }
}
