/*
 * Lays out five icon buttons in a right-aligned, 48-unit-high grid of auto-width columns, ordered
 * select text, notes, text size, search, bookmarks, and each button runs the action passed in for
 * it.
 */
using Microsoft.Maui.Controls;

namespace LanriRix.Maui;

internal sealed class ReaderToolsToolbar : Grid
{
	internal ImageButton SelectText { get; }
	internal ImageButton Search { get; }
	internal ImageButton TextSize { get; }
	internal ImageButton Bookmarks { get; }
	internal ImageButton Notes { get; }
	internal ReaderToolsToolbar(Action search, Action textSize, Action bookmarks, Action notes,
		Action selectText, bool hasReadableText)
	{
		HorizontalOptions = LayoutOptions.End; VerticalOptions = LayoutOptions.Center;
		HeightRequest = 48; ColumnSpacing = 0;
		ColumnDefinitions.Add(new(GridLength.Auto)); ColumnDefinitions.Add(new(GridLength.Auto));
		ColumnDefinitions.Add(new(GridLength.Auto)); ColumnDefinitions.Add(new(GridLength.Auto));
		ColumnDefinitions.Add(new(GridLength.Auto));

		SelectText = Ui.Icon("text.select", UiText.TextSelection, selectText);
		Search = Ui.Icon("magnifyingglass", UiText.SearchBook, search);
		TextSize = Ui.Icon("textformat.size", UiText.TextSize, textSize);
		Bookmarks = Ui.Icon("bookmark", UiText.Bookmarks, bookmarks);
		Notes = Ui.Icon("note.text", UiText.Notes, notes);
		// Without readable text, only the text size button stays enabled.
		Bookmarks.IsEnabled = Notes.IsEnabled = Search.IsEnabled = SelectText.IsEnabled = hasReadableText;
		foreach (var icon in new[] { SelectText, Search, TextSize, Bookmarks, Notes })
			icon.Padding = new(8.4);
		// Children are added in a different order than they appear. The SetColumn calls below
		// decide placement, and SelectText keeps the default column 0.
		Add(SelectText);
		Children.Add(Notes);
		Children.Add(TextSize); Children.Add(Search); Children.Add(Bookmarks);
		Grid.SetColumn(Notes, 1);
		Grid.SetColumn(TextSize, 2);
		Grid.SetColumn(Search, 3);
		Grid.SetColumn(Bookmarks, 4);
	}
}
