/*
 * A settings panel that shows the four icon choices in a two-column grid, each as a rounded image
 * button inside a bordered frame. A click sends the id, with the host page's window, to
 * AppIconService.SelectAsync. Update redraws from the stored preference: a thicker border and the
 * selected state on the chosen button, a screen-reader description on every button, and the
 * automatic note when nothing is stored. While loaded, the view listens to AppIconService.Changed,
 * so changes made elsewhere, such as a refresh after a theme change, update the display.
 */
namespace LanriRix.Maui;

public sealed class AppIconSettingsView : Microsoft.Maui.Controls.ContentView
{
    /// <summary>
    /// Supplies the window for the icon change and owns the error alert.
    /// </summary>
    readonly Microsoft.Maui.Controls.Page host;
    /// <summary>
    /// Keyed by choice id, so Update can reach each button and its frame.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, (Microsoft.Maui.Controls.ImageButton Button, Microsoft.Maui.Controls.Border Frame)> choices = new();
    readonly Microsoft.Maui.Controls.Label status = new();
    /// <summary>
    /// Set while a change runs, so further clicks are ignored.
    /// </summary>
    bool busy;

    public AppIconSettingsView(Microsoft.Maui.Controls.Page host)
    {
        this.host = host;
        Microsoft.Maui.Controls.Grid grid = new()
        {
            ColumnDefinitions =
            {
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star)
            },
            RowDefinitions =
            {
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)
            },
            ColumnSpacing = 16,
            RowSpacing = 20
        };
        // The index sets the cell: column index % 2, row index / 2. For example, index 3 goes to
        // column 1, row 1.
        foreach (var (choice, index) in AppIconChoices.All.Select((choice, index) => (choice, index)))
        {
            Microsoft.Maui.Controls.ImageButton button = new()
            {
                Source = choice.Preview,
                HeightRequest = 112,
                WidthRequest = 112,
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                Aspect = Microsoft.Maui.Aspect.AspectFit,
                Padding = Microsoft.Maui.Thickness.Zero,
                BorderWidth = 0,
                CornerRadius = 25,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                Clip = new Microsoft.Maui.Controls.Shapes.RoundRectangleGeometry(
                    new Microsoft.Maui.CornerRadius(25),
                    new Microsoft.Maui.Graphics.Rect(0, 0, 112, 112))
            };
            // Reapplies the selected state whenever the button gets a new handler.
            button.HandlerChanged += (_, _) =>
                Ui.SetSelected(button, AppIconPreference.SelectedId == choice.Id);
            // SelectAsync catches its own errors, so this async lambda does not let exceptions
            // escape.
            button.Clicked += async (_, _) => await SelectAsync(choice.Id);
            Microsoft.Maui.Controls.Border frame = new()
            {
                Content = button,
                Padding = 4,
                WidthRequest = 126,
                HeightRequest = 126,
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                Stroke = new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Colors.Gray),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 31 }
            };
            choices.Add(choice.Id, (button, frame));
            grid.Add(frame, index % 2, index / 2);
        }
        Content = new Microsoft.Maui.Controls.ScrollView
        {
            Content = new Microsoft.Maui.Controls.VerticalStackLayout
            {
                Padding = 20,
                Spacing = 18,
                MaximumWidthRequest = 700,
                Children =
                {
                    Ui.Heading(UiText.AppIcon),
                    new Microsoft.Maui.Controls.Label { Text = UiText.IconLocalDescription },
                    status,
                    grid
                }
            }
        };
        // Subscribing on Loaded and removing the handler on Unloaded keeps the static event from
        // holding a view that is no longer shown. Calling Update on load picks up any change made
        // while the view was unloaded.
        Loaded += (_, _) =>
        {
            AppIconService.Changed += Update;
            Update();
        };
        Unloaded += (_, _) => AppIconService.Changed -= Update;
        // Gives the controls the correct state right away, before the view is loaded.
        Update();
    }

    void Update()
    {
        string? current = AppIconPreference.SelectedId;
        status.Text = UiText.IconAutomatic;
        // The automatic note shows only when no valid stored id exists.
        status.IsVisible = current is null;
        foreach (var (id, item) in choices)
        {
            bool selected = id == current;
            item.Frame.StrokeThickness = selected ? 3 : 1;
            Ui.SetSelected(item.Button, selected);
            // Every key in choices comes from AppIconChoices.All, so Find cannot return null here.
            Microsoft.Maui.Controls.SemanticProperties.SetDescription(item.Button, Description(AppIconChoices.Find(id)!, selected));
        }
    }

    /// <summary>
    /// For example, choice 3 when selected gives IconVariant formatted with 3, then ". ", then the
    /// Selected text.
    /// </summary>
    static string Description(AppIconChoice choice, bool selected) =>
        UiText.Format(UiText.IconVariant, choice.Number) + ". " +
        (selected ? UiText.Selected : UiText.NotSelected);

    async System.Threading.Tasks.Task SelectAsync(string id)
    {
        // busy is checked and set before the first await, so a quick second click is dropped.
        if (busy) return;
        busy = true;
        foreach (var item in choices.Values) item.Button.IsEnabled = false;
        try
        {
            // If host.Window is null, ApplyNativeAsync throws InvalidOperationException. The catch
            // below handles it and nothing is saved.
            await AppIconService.SelectAsync(id, host.Window);
            // Called explicitly because a view that is not loaded has no Changed subscription.
            Update();
            Ui.Announce(Description(AppIconChoices.Find(id)!, true));
        }
        catch (System.Exception error)
        {
            PlaybackLog.WriteException("app-icon.change.failed", error);
            await ErrorAlert.DisplayErrorAsync(
                host,
                UiText.Error,
                UiText.IconChangeFailed,
                UiText.OK);
        }
        finally
        {
            // Runs even after a failure, so the buttons are never left disabled.
            busy = false;
            foreach (var item in choices.Values) item.Button.IsEnabled = true;
        }
    }
}
