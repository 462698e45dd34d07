/*
 * Builds one library list row with a selection image in an auto-width column and stacked title,
 * author and progress labels in a star column. A transparent Button spans both columns on top of
 * them. Every visual child is input-transparent and hidden from the accessibility tree, so taps
 * and screen readers reach only Activation. Present fills the labels and hides the author or
 * progress line when it is blank. It shows the checkbox symbol only while editing and dims the
 * text when Activation is disabled.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LanriRix.Maui;

public sealed class LibraryRow : Grid
{
    private readonly Label title, author, progress;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout text;
    private readonly Microsoft.Maui.Controls.Image selection;
    public Button Activation { get; }
    public LibraryRow()
    {
        title = new Label { FontSize = 22, MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation, InputTransparent = true };
        author = new Label { FontSize = 15,
            LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true };
        progress = new Label { FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true };
        text = new Microsoft.Maui.Controls.VerticalStackLayout {
            Spacing = 4, Margin = new Thickness(0, 14, 8, 14),
            VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        selection = new Microsoft.Maui.Controls.Image {
            WidthRequest = 24, HeightRequest = 24,
            VerticalOptions = LayoutOptions.Center, InputTransparent = true,
            IsVisible = false };
        Activation = new Button {
            Style = new Microsoft.Maui.Controls.Style(typeof(Button)),
            Text = "", BackgroundColor = Colors.Transparent,
            BorderColor = Colors.Transparent, BorderWidth = 0, Padding = 0,
            MinimumHeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill };
        HorizontalOptions = LayoutOptions.Fill;
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        ColumnSpacing = 8;
        text.Children.Add(title); text.Children.Add(author); text.Children.Add(progress);
        AutomationProperties.SetIsInAccessibleTree(text, false);
        selection.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetIsInAccessibleTree(title, false);
        AutomationProperties.SetIsInAccessibleTree(author, false);
        AutomationProperties.SetIsInAccessibleTree(progress, false);
        AutomationProperties.SetIsInAccessibleTree(selection, false);
        // Activation is added last so it sits above the other children and receives the taps.
        this.Add(selection, column: 0); this.Add(text, column: 1); Add(Activation);
        SetColumnSpan((BindableObject)Activation, 2);
    }
    public void Present(string titleText, string authorText, string progressText,
        bool editing, bool selected)
    {
        title.Text = titleText;
        author.Text = authorText;
        author.IsVisible = !string.IsNullOrWhiteSpace(authorText);
        progress.Text = progressText;
        progress.IsVisible = !string.IsNullOrWhiteSpace(progressText);
        selection.IsVisible = editing;
        selection.Source = editing
            ? Ui.Symbol(selected ? "checkmark.square.fill" : "square", false)
            : null;
        // Opacity reads Activation.IsEnabled only at this point, so a later change to IsEnabled
        // shows only after Present runs again.
        text.Opacity = Activation.IsEnabled ? 1 : 0.5;
    }
}
