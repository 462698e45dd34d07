using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
#if IOS || MACCATALYST
using UIKit;
#endif

namespace LanriRix.Maui;

internal sealed class AssistiveMode : BindableObject
{
    public static readonly BindableProperty EnabledProperty =
        BindableProperty.Create(
            nameof(Enabled),
            typeof(bool),
            typeof(AssistiveMode),
            false,
            BindingMode.OneWay);

    public bool Enabled
    {
        get => (bool)GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }
}

public static class Ui
{
    public static bool ScreenReaderEnabled => false;

    public static void SetSelected(VisualElement view, bool selected)
    {
    }

    public static void Focus(VisualElement view)
    {
        if (!ScreenReaderEnabled)
            return;
        view.Dispatcher.Dispatch(() =>
        {
            if (view.Handler is not null && view.IsVisible && view.IsEnabled)
                view.SetSemanticFocus();
        });
    }

    public static void Announce(string text)
    {
        if (ScreenReaderEnabled)
            SemanticScreenReader.Default.Announce(text);
    }

    public static IDisposable ObserveScreenReader(Action changed)
    {
        return new CallbackLease(() =>
        {
        });
    }

    private static string IconName(string symbol) => symbol switch
    {
        "bookmark" => "bookmark",
        "note.text" => "note",
        "text.select" => "select_text",
        "magnifyingglass" => "search",
        "list.bullet" => "chapters",
        "play.fill" => "play",
        "pause.fill" => "pause",
        "backward.fill" => "previous",
        "forward.fill" => "next",
        "plus" => "plus",
        "gearshape" => "gear",
        "speaker.wave.2.fill" => "speaker",
        "textformat.size" => "text_size",
        "ellipsis.vertical.circle" => "more",
        "arrow.clockwise" => "refresh",
        "arrow.clockwise.circle" => "refresh_circle",
        "arrow.down.circle" => "download_circle",
        "trash" => "trash",
        "pencil" => "edit",
        "checkmark" => "check",
        "square" => "square",
        "checkmark.square.fill" => "checked_square",
        "textformat.size.smaller" => "text_smaller",
        "textformat.size.larger" => "text_larger",
        "xmark" => "close",
        _ => throw new ArgumentOutOfRangeException(nameof(symbol), symbol, "Icona sconosciuta")
    };

    public static ImageSource Symbol(string name, bool white = false)
    {
        var suffix = (!white && Application.Current?.RequestedTheme == AppTheme.Light) ? "light" : "dark";
        return ImageSource.FromFile($"ui_{IconName(name)}_{suffix}.png");
    }

    public static void SetIcon(ImageButton button, string symbol)
    {
        button.SetAppTheme(
            ImageButton.SourceProperty,
            ImageSource.FromFile($"ui_{IconName(symbol)}_light.png"),
            ImageSource.FromFile($"ui_{IconName(symbol)}_dark.png"));
    }

    public static void TextAction(Button button)
    {
        button.SetAppThemeColor(
            Button.TextColorProperty,
            Color.FromArgb("#1C1C1E"),
            Colors.White);
        button.MinimumHeightRequest = 48;
    }

    public static void AlignTextLeft(Button button)
    {
#if WINDOWS
        if (button.Handler?.PlatformView is
            Microsoft.UI.Xaml.Controls.Button windowsButton)
            windowsButton.HorizontalContentAlignment =
                Microsoft.UI.Xaml.HorizontalAlignment.Left;
#endif
    }
    public static Label Heading(string text, double fontSize = 18)
    {
        var label = new Label
        {
            Text = text,
            FontSize = fontSize,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 12, 0, 0)
        };
        SemanticProperties.SetHeadingLevel(label, SemanticHeadingLevel.Level2);
        return label;
    }

    private sealed class CallbackLease(Action release) : IDisposable
    {
        private Action? callback = release;
        public void Dispose() => Interlocked.Exchange(ref callback, null)?.Invoke();
    }
    public static ImageButton Icon(string symbol, string label, Action action,
        double scale = 1)
    {
        var button = new ImageButton
        {
            HeightRequest = 48 * scale,
            WidthRequest = 48 * scale,
            Padding = 12 * scale,
            CornerRadius = (int)Math.Round(6 * scale),
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center
        };
        SetIcon(button, symbol);
        SemanticProperties.SetDescription(button, label);
        ToolTipProperties.SetText(button, label);
        button.Clicked += (_, _) => action();
        return button;
    }
}
