/*
 * Builds a row of five image buttons (chapter index, previous, play/pause, next, voice) that pass
 * taps to actions supplied by the caller. Button records each button with its base size and icon
 * size in a shared list as it is created. AdaptButtons reads that list to rescale every button and
 * the column spacing whenever the grid's size changes. For that reason, all buttons are created
 * before the first AdaptButtons call.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

internal sealed class ReaderPlaybackToolbar : Grid
{
    internal ReaderPlaybackToolbar(bool stretch, bool hasChapterIndex, Action chapters, Action previous, Action playPause, Action next, Action voice)
    {
        this.stretch = stretch;
        ColumnSpacing = 8;
        Padding = stretch ? new Thickness(8, 0) : new Thickness(0);
        HorizontalOptions = stretch ? LayoutOptions.Fill : LayoutOptions.Start;
        // When stretched, -1 leaves the height unset, so the grid takes the height of its buttons.
        // Otherwise it is fixed at 64.
        HeightRequest = stretch ? -1 : 64;
        // Star columns share the stretched width equally, while Auto columns shrink to fit each
        // button.
        for (var index = 0; index < 5; index++) ColumnDefinitions.Add(new ColumnDefinition(stretch ? GridLength.Star : GridLength.Auto));
        // The chapter button is created even without an index and is only disabled, so the
        // five-column layout never changes.
        Chapters = Button("list.bullet", hasChapterIndex ? UiText.ChapterIndex : UiText.NoChapterIndex, chapters, 52, false);
        Chapters.IsEnabled = hasChapterIndex;
        PlayPause = Button("play.fill", UiText.Read, playPause, 52, true, true);
        Voice = Button("speaker.wave.2.fill", UiText.VoiceAndSpeed, voice, 52, false);
        // Added without a position, it lands in column 0, row 0.
        Add(Chapters);
        this.Add(Button("backward.fill", UiText.PreviousParagraph, previous, 46, true), 1, 0);
        this.Add(PlayPause, 2, 0);
        this.Add(Button("forward.fill", UiText.NextParagraph, next, 46, true), 3, 0);
        this.Add(Voice, 4, 0);
        SizeChanged += (_, _) => AdaptButtons();
        AdaptButtons();
    }

    internal ImageButton Chapters { get; }
    internal ImageButton PlayPause { get; }
    internal ImageButton Voice { get; }

    void AdaptButtons()
    {
        // A stretched toolbar enlarges buttons by 10% unless the width cannot fit them.
        var scale = stretch ? 1.1 : 1;
        if (stretch && Width > 0)
        {
            var available = Math.Max(0, Width - Padding.HorizontalThickness);
            // 260 is the sum of the base sizes (52 + 46 + 52 + 46 + 52) and 12 for spacing; e.g.
            // 200 available gives scale 200/260 ≈ 0.77.
            scale = Math.Min(scale, available / 260);
            // The width left over after the scaled buttons is split over the four gaps and capped
            // at 8. For example, with 300 available the scale stays 1.1, 286 is used, and the
            // spacing is 14/4 = 3.5.
            var spacing = Math.Clamp((available - 260 * scale) / 4, 0, 8);
            if (Math.Abs(ColumnSpacing - spacing) > 0.01) ColumnSpacing = spacing;
        }
        // A scale of 0 occurs when the width is no larger than the padding. Returning here avoids
        // zero-size buttons.
        if (scale <= 0) return;
        foreach (var (button, size, icon, circular) in buttons)
        {
            var value = size * scale;
            // Buttons already at the target size are skipped, so repeated SizeChanged events do
            // not reassign identical values.
            if (Math.Abs(button.WidthRequest - value) < 0.01) continue;
            button.WidthRequest = button.HeightRequest = value;
            // The icon stays centred at its scaled size. At scale 1.1, a 52 button becomes 57.2
            // with a 37.18 icon, giving padding of 10.01.
            button.Padding = (value - icon * scale) / 2;
            button.CornerRadius = circular ? (int)Math.Ceiling(value / 2) : 0;
        }
    }

    ImageButton Button(string symbol, string description, Action action, double size, bool circular, bool primary = false)
    {
        // Only the primary button gets a 20% larger icon (40.56). In a 52 button this leaves
        // padding of 5.72.
        var iconSize = 33.8 * (primary ? 1.2 : 1);
        var button = new ImageButton
        {
            WidthRequest = size,
            HeightRequest = size,
            Padding = (size - iconSize) / 2,
            CornerRadius = circular ? (int)Math.Ceiling(size / 2) : 0,
            BorderWidth = circular ? 1 : 0,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        Ui.SetIcon(button, symbol);
        if (circular)
        {
            button.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#D5D8DC"), Color.FromArgb("#3C424A"));
            button.SetAppThemeColor(ImageButton.BorderColorProperty, Color.FromArgb("#555555"), Color.FromArgb("#CCCCCC"));
        }
        SemanticProperties.SetDescription(button, description);
        ToolTipProperties.SetText(button, description);
        button.Clicked += (_, _) => action();
        // The unscaled size is stored, so rescaling always starts from the base and never
        // compounds.
        buttons.Add((button, size, iconSize, circular));
        return button;
    }

    readonly bool stretch;
    readonly List<(ImageButton Button, double Size, double Icon, bool Circular)> buttons = [];
}
