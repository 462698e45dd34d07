/*
 * Shows a notice page for an expired preview: a heading, a message and a button that opens the
 * update site through the platform launcher, logging any failure instead of surfacing it.
 */
namespace LanriRix.Maui;

// Shown when this desktop release's bounded preview has expired.
sealed class BetaExpiredPage : ContentPage
{
    internal BetaExpiredPage()
    {
        Title = UiText.BetaExpiredTitle;
        var heading = Ui.Heading(UiText.BetaExpiredTitle, 24);
        // Marks the heading as a level-one heading so assistive technology announces it as the
        // page title.
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level1);

        var update = new Button
        {
            Text = UiText.UpdateBeta,
            HorizontalOptions = LayoutOptions.Start
        };
        Ui.TextAction(update);
        // Any exception from the launcher is caught inside this async handler, so a failed open
        // only writes two log entries and never escapes the click event.
        update.Clicked += async (_, _) =>
        {
            try
            {
                await Launcher.Default.OpenAsync(
                    new Uri("https://reader-updates.example/"));
            }
            catch (Exception exception)
            {
                PlaybackLog.WriteException("BetaExpiredPage.caught", exception);
                PlaybackLog.Write("beta.update.open.failed", 0, -1, exception.GetType().Name, null);
            }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 20,
                MaximumWidthRequest = 640,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    heading,
                    new Label
                    {
                        Text = UiText.BetaExpiredMessage,
                        FontSize = 18
                    },
                    update
                }
            }
        };
    }
}
