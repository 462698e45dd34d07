/*
 * Builds a selectable row: a transparent button fills the grid, and an input-transparent overlay
 * shows a checkbox-style icon beside a caption. Compact rows put a bold name and its description
 * on one line, split by " · "; others put the description under a plain name. SetCaption can be
 * called again to replace the text.
 */
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LanriRix.Maui;

internal sealed class VoiceChoice : Grid
{
	private readonly bool compact;

	internal Button Button { get; } = new() { BackgroundColor = Colors.Transparent };

	private readonly Label caption = new()
	{
		FontSize = 17,
		LineBreakMode = LineBreakMode.TailTruncation,
		VerticalOptions = LayoutOptions.Center
	};

	internal VoiceChoice(string name, string description, bool compact, bool selected)
	{
		this.compact = compact;
		Ui.TextAction(Button);
		// The selection icon is chosen once here; later calls do not change it.
		string status = selected ? "checked_square" : "square";
		var icon = new Image
		{
			WidthRequest = 24,
			HeightRequest = 24,
			VerticalOptions = LayoutOptions.Center
		};
		icon.SetAppTheme(Image.SourceProperty,
			ImageSource.FromFile($"ui_{status}_light.png"),
			ImageSource.FromFile($"ui_{status}_dark.png"));
		// Input transparency cascades to the icon and caption, so taps anywhere reach the button
		// underneath.
		var cell = new Grid
		{
			Padding = 8,
			ColumnSpacing = 10,
			InputTransparent = true,
			CascadeInputTransparent = true,
			ColumnDefinitions =
			{
				new ColumnDefinition(new GridLength(24)),
				new ColumnDefinition(GridLength.Star)
			}
		};
		AutomationProperties.SetIsInAccessibleTree(icon, false);
		AutomationProperties.SetIsInAccessibleTree(caption, false);
		cell.Add(icon);
		cell.Add(caption, 1, 0);
		// Added after the button, the cell is drawn on top of it.
		Add(Button);
		Add(cell);
		SetCaption(name, description);
	}

	internal void SetCaption(string name, string description)
	{
		var text = new FormattedString();
		text.Spans.Add(new Span
		{
			Text = name,
			FontAttributes = compact ? FontAttributes.Bold : FontAttributes.None
		});
		// An empty description leaves only the name span, with no separator or line break.
		if (description.Length > 0)
			text.Spans.Add(new Span
			{
				Text = (compact ? " · " : "\n") + description,
				FontAttributes = FontAttributes.None
			});
		caption.FormattedText = text;
	}
}
