/*
 * Runs a text search over a book's paragraphs and lists the matches, keeping the query, the
 * results and the scroll position in a shared BookSearchState. Typing a new query cancels any
 * running search and clears the results. Pressing search runs BookSearch.Find on a background
 * thread with a 15-second limit. Each result row opens or plays its match through the read
 * callback. The owner must call Appear and Disappear, because edits, scroll tracking, late results
 * and navigation only take effect while visible. While the panel is attached to a WinUI view,
 * Escape with no modifier keys closes it.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Xaml.Input;
using UIElement = Microsoft.UI.Xaml.UIElement;
using CoreVirtualKeyStates = Windows.UI.Core.CoreVirtualKeyStates;
using VirtualKey = Windows.System.VirtualKey;
using InputKeyboardSource = Microsoft.UI.Input.InputKeyboardSource;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace LanriRix.Maui;

/// <summary>
/// Holds the query, the matches and the scroll position, so a new panel built from the same state
/// shows the last search where it was left.
/// </summary>
public sealed class BookSearchState
{
	public string Query { get; private set; } = string.Empty;
	/// <summary>
	/// Null means no search has finished for the current query; an empty list means a search
	/// finished and found nothing.
	/// </summary>
	public IReadOnlyList<BookSearchMatch>? Matches { get; private set; }
	public int FirstVisibleIndex { get; set; }
	public double? ScrollX { get; set; }
	public double? ScrollY { get; set; }
	public int? ItemTop { get; set; }

	/// <summary>
	/// Changing the query drops the old matches, so results for a different query are never
	/// restored.
	/// </summary>
	public void ChangeQuery(string query) { Query = query ?? string.Empty; Matches = null; ResetViewport(); }
	public void Complete(IReadOnlyList<BookSearchMatch> matches) { Matches = matches; ResetViewport(); }
	public void ResetViewport() { FirstVisibleIndex = 0; ScrollY = ScrollX = null; ItemTop = null; }
}

public sealed class BookSearchPanel : ContentView
{
	private readonly IReadOnlyList<string> paragraphs; private readonly BookSearchState state;
	private readonly Page owner;
	private readonly Func<Task> close;
	private readonly Func<BookSearchMatch, bool, Task> read;
	private readonly ChapterIndexOperation navigation = new();
	private readonly BookSearchBar query = new(); private readonly Label status = new()
	{
		Margin = new Thickness(12, 4),
		FontSize = 16
	};
	private readonly CollectionView results = new() { SelectionMode = SelectionMode.None };
	/// <summary>
	/// pending is the token of the running search. revision goes up on every cancel, so a search
	/// that finishes late can tell it is stale. restoring hides scroll events caused by the panel's
	/// own ScrollTo.
	/// </summary>
	private CancellationTokenSource? pending; private int revision; private bool restoring; private bool visible;
	/// <summary>
	/// Set by Appear when the query is empty, and cleared only once Focus succeeds, so the query's
	/// Loaded handler can retry.
	/// </summary>
	private bool focusEmptyQuery;
	private UIElement? keyboardRoot;

	public BookSearchPanel(Page owner, BookSearchState state, IReadOnlyList<string> paragraphs,
		Func<BookSearchMatch, bool, Task> read, Func<Task> close)
	{
		this.state = state; this.owner = owner; this.close = close; this.paragraphs = paragraphs; this.read = read;
		query.Placeholder = UiText.SearchBook;
		SemanticProperties.SetDescription(query, UiText.SearchBook);
		query.Text = state.Query;
		query.TextChanged += (_, _) =>
		{
			// Acts only when the text really differs from the stored query. Setting query.Text
			// from the state in the constructor therefore keeps the restored matches.
			if (visible && !string.Equals(state.Query, query.Text ?? string.Empty, StringComparison.Ordinal))
			{
				CancelSearch();
				results.ItemsSource = null;
				state.ChangeQuery(query.Text);
				SetStatus(string.Empty);
			}
		};
		query.Loaded += (_, _) =>
		{
			FocusEmptyQuery()
			;
		};
		query.SearchButtonPressed += async (_, _) => await SearchAsync();
		// A restored search shows its match count straight away.
		SetStatus(state.Matches is { } existing ? UiText.Format(UiText.SearchResults, existing.Count) : string.Empty);
		SemanticProperties.SetHeadingLevel(status, SemanticHeadingLevel.Level2);
		results.ItemTemplate = new DataTemplate(() => new ResultRow(paragraphs, Activate));
		results.Scrolled += (_, e) =>
		{
			// Skips updates while restoring, so positions passed during the programmatic scroll do
			// not overwrite the saved index.
			if (visible && !restoring && e.FirstVisibleItemIndex >= 0) state.FirstVisibleIndex = e.FirstVisibleItemIndex;
		};
		results.ItemsSource = state.Matches;
		results.Loaded += (_, _) => RestoreViewport();
		var closeButton = Ui.Icon("xmark", UiText.Close, async () => await CloseAsync());
		var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Margin = new Thickness(8, 4) };
		head.Add(query);
		head.Add(closeButton, 1);
		var layout = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
		layout.Add(head);
		layout.Add(status, 0, 1);
		layout.Add(results, 0, 2);
		Content = layout;
		Loaded += (_, _) => AttachKeyboard();
		Unloaded += (_, _) => DetachKeyboard();
	}

	private void SetStatus(string text)
	{
		status.Text = text;
		status.IsVisible = !string.IsNullOrWhiteSpace(text);
	}

	private async Task SearchAsync()
	{
		CancelSearch();
		var term = query.Text?.Trim() ?? string.Empty;
		// A blank query starts nothing, but the CancelSearch above has still stopped any earlier
		// search.
		if (term.Length == 0) return;
		query.Unfocus();
		AttachKeyboard();
		// Any later CancelSearch raises revision, whether from typing, a new search or Disappear.
		// A finished search whose captured version no longer matches is then ignored.
		var version = revision;
		// When the 15-second limit expires, an OperationCanceledException is thrown and reported
		// as a timeout. A cancel from CancelSearch throws the same exception, but the revision
		// check then suppresses the status.
		using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
		pending = cancellation;
		state.ResetViewport();
		SetStatus(UiText.SearchingBook);
		var started = Stopwatch.GetTimestamp();
		PlaybackLog.Write("book.search.begin");
		try
		{
			var found = await Task.Run(() => BookSearch.Find(paragraphs, term, cancellation.Token), cancellation.Token);
			if (!visible || version != revision) return;
			// If Find returned normally just as the time limit expired, the result is still
			// treated as a timeout.
			cancellation.Token.ThrowIfCancellationRequested();
			state.Complete(found);
			results.ItemsSource = found;
			SetStatus(UiText.Format(UiText.SearchResults, found.Count));
			Ui.Announce(status.Text);
			PlaybackLog.Write("book.search.complete", message: $"count={found.Count};elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}");
		}
		catch (OperationCanceledException)
		{
			if (visible && version == revision) SetStatus(UiText.SearchBookTimeout);
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("book.search.failed", error);
			if (visible && version == revision) SetStatus(UiText.SearchBookFailed);
		}
		finally
		{
			// A newer search may already have replaced pending, so it is cleared only if it still
			// holds this search's token, which is disposed on leaving.
			if (ReferenceEquals(pending, cancellation)) pending = null;
		}
	}

	/// <summary>
	/// async void because rows take it as an Action. Failures are handed to ShowFailure as the
	/// error handler.
	/// </summary>
	private async void Activate(BookSearchMatch match, bool startPlayback)
	{
		if (visible) await navigation.RunAsync(() => read(match, startPlayback), ShowFailure);
	}

	private Task CloseAsync() => visible
		? navigation.RunAsync(close, ShowFailure)
		: Task.CompletedTask;

	/// <summary>
	/// Returns whether a close was started, so the Escape handler can mark the key as handled. The
	/// close task itself is not awaited.
	/// </summary>
	internal bool RequestClose()
	{
		if (!visible) return false;
		_ = CloseAsync();
		return true;
	}

	private async Task ShowFailure(Exception error)
	{
		PlaybackLog.WriteException("book.search.navigation.failed", error);
		await ErrorAlert.DisplayErrorAsync(owner, UiText.SearchBook, UiText.SearchBookFailed, UiText.OK);
	}

	public void CancelSearch()
	{
		// The revision bump comes first, so a search that observes the cancel already sees itself
		// as stale.
		revision++;
		pending?.Cancel();
		pending = null;
	}

	internal void Appear()
	{
		visible = true;
		AttachKeyboard();
		PlaybackLog.Write("book.search.appeared", message: $"count={state.Matches?.Count ?? 0};first={state.FirstVisibleIndex}");
		RestoreViewport();
		// Focusing an empty query is deferred through the dispatcher because the control may not
		// be loaded yet. FocusEmptyQuery checks this again and retries on query.Loaded.
		focusEmptyQuery = string.IsNullOrWhiteSpace(query.Text);
		if (focusEmptyQuery)
		{
			Dispatcher.Dispatch(FocusEmptyQuery);
			return;
		}
		Ui.Focus(query);
	}

	private void FocusEmptyQuery()
	{
		if (!visible || !focusEmptyQuery || !query.IsLoaded || query.Handler is null ||
			!string.IsNullOrWhiteSpace(query.Text)) return;
		if (query.Focus()) focusEmptyQuery = false;
		Ui.Focus(query);
	}

	internal void Disappear()
	{
		if (!visible) return;
		// The running search is cancelled below and will not update the status once visible is
		// false, so the searching text is cleared here.
		if (pending is not null) SetStatus(string.Empty);
		visible = false;
		focusEmptyQuery = false;
		DetachKeyboard();
		CancelSearch();
		query.Unfocus();
		PlaybackLog.Write("book.search.closed", message: $"count={state.Matches?.Count ?? 0};first={state.FirstVisibleIndex}");
	}

	private void RestoreViewport()
	{
		if (!visible || state.Matches is not { Count: > 0 } matches) return;
		// A stale index is pulled into range. For example, a saved 40 with 25 matches becomes 24.
		state.FirstVisibleIndex = Math.Clamp(state.FirstVisibleIndex, 0, matches.Count - 1);
		restoring = true;
		// The scroll runs on the next dispatch, and restoring is cleared one dispatch after that,
		// so Scrolled events raised by ScrollTo itself are ignored.
		Dispatcher.Dispatch(() =>
		{
			if (!visible)
			{
				restoring = false;
				return;
			}
			results.ScrollTo(state.FirstVisibleIndex, -1, ScrollToPosition.Start, animate: false);
			Dispatcher.Dispatch(() => restoring = false);
		});
	}

	private void AttachKeyboard()
	{
		// Attach is called from Loaded, Appear and SearchAsync. Detaching first keeps
		// PreviewKeyDown from being subscribed twice and moves it to the current platform view.
		DetachKeyboard();
		keyboardRoot = Handler?.PlatformView as UIElement;
		if (keyboardRoot is not null) keyboardRoot.PreviewKeyDown += PreviewKeyDown;
	}

	private void DetachKeyboard()
	{
		if (keyboardRoot is not null) keyboardRoot.PreviewKeyDown -= PreviewKeyDown;
		keyboardRoot = null;
	}

	private void PreviewKeyDown(object? sender, KeyRoutedEventArgs args)
	{
		if (args.Handled || args.Key != VirtualKey.Escape) return;
		// Escape with Shift, Control, Alt or a Windows key held is left to other handlers.
		foreach (var key in new[] { VirtualKey.Shift, VirtualKey.Control, VirtualKey.Menu, VirtualKey.LeftWindows, VirtualKey.RightWindows })
			if ((InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0) return;
		args.Handled = RequestClose();
	}

	/// <summary>
	/// Each row has a transparent full-size button over the excerpt that opens the match without
	/// playback, and a play icon in the second column that opens it with playback. The text labels
	/// are removed from the accessibility tree, so screen readers use the descriptions set on the
	/// two buttons.
	/// </summary>
	private sealed class ResultRow : Grid
	{
		private readonly Label excerpt = new() { FontSize = 18, LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true };
		private readonly Label location = new() { FontSize = 13, InputTransparent = true };
		private readonly Button activate = new()
		{
			Style = new Style(typeof(Button)),
			Text = string.Empty,
			BackgroundColor = Colors.Transparent,
			BorderWidth = 0,
			Padding = 0,
			MinimumHeightRequest = 48,
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Fill
		};

		public ResultRow(IReadOnlyList<string> paragraphs, Action<BookSearchMatch, bool> read)
		{
			ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			Padding = new Thickness(12, 16);
			ColumnSpacing = 12;
			var text = new VerticalStackLayout { Spacing = 6, InputTransparent = true };
			text.Children.Add(excerpt);
			text.Children.Add(location);
			var play = Ui.Icon("play.fill", UiText.SearchBookReadResult, () =>
			{
				if (BindingContext is BookSearchMatch match) read(match, true);
			});
			AutomationProperties.SetIsInAccessibleTree(text, false);
			AutomationProperties.SetIsInAccessibleTree(excerpt, false);
			AutomationProperties.SetIsInAccessibleTree(location, false);
			Add(text);
			// The button is added after the input-transparent text in the same cell, so it sits on
			// top and receives taps.
			Add(activate);
			this.Add(play, 1);
			activate.Clicked += (_, _) =>
			{
				if (BindingContext is BookSearchMatch match) read(match, false);
			};
			BindingContextChanged += (_, _) =>
			{
				// Rows are reused as the list scrolls, so the excerpt, location and descriptions
				// are rebuilt on every binding change from the paragraph at match.ParagraphIndex.
				if (BindingContext is not BookSearchMatch match) return;
				var value = BookSearch.Excerpt(paragraphs[match.ParagraphIndex], match);
				var formatted = new FormattedString();
				formatted.Spans.Add(new Span { Text = value.Before });
				// The matched text is bold and underlined between its surrounding context.
				formatted.Spans.Add(new Span { Text = value.Match, FontAttributes = FontAttributes.Bold, TextDecorations = TextDecorations.Underline });
				formatted.Spans.Add(new Span { Text = value.After });
				excerpt.FormattedText = formatted;
				location.Text = UiText.Format(UiText.SearchBookPosition, match.Fraction);
				SemanticProperties.SetDescription(activate, $"{value.Before}{value.Match}{value.After}. {location.Text}");
				SemanticProperties.SetHint(activate, UiText.SearchBookGoToResult);
				SemanticProperties.SetDescription(play, $"{UiText.SearchBookReadResult}. {location.Text}. {value.Before}{value.Match}{value.After}");
			};
		}
	}
}
