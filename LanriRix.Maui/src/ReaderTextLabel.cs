/*
 * Wraps a MAUI Label so that a selection made in its Windows TextBlock survives the times MAUI
 * rebuilds the label's text. Configure replaces the handler mappings. A Text or FormattedText
 * update that arrives while a selection exists is held back through ReaderTextSelectionPolicy and
 * applied once the selection clears. Font, color, line height and padding updates run inside
 * WithStyleUpdate, which selects the same character range again afterwards. Native selection
 * events reach NativeSelectionChanged through the handler subscribed in OnHandlerChanged.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace LanriRix.Maui;

public sealed class ReaderTextLabel : Label
{
	/// <summary>
	/// applyingStyle suppresses selection handling and deferral while WithStyleUpdate rebuilds the
	/// text.
	/// </summary>
	bool applyingStyle, selectionEnabled;
	/// <summary>
	/// selectionVersion is bumped on every mode toggle and binding-context change, so queued copy
	/// callbacks from before that point are dropped.
	/// </summary>
	int selectionVersion;
	Microsoft.UI.Xaml.Controls.TextBlock? selectionView;
	internal readonly ReaderTextSelectionPolicy Presentation = new();

	public ReaderTextLabel()
	{
		FontFamily = "OpenSansRegular";
		this.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
	}

	public Action<bool>? SelectionModeChanged { get; set; }
	public Action? TextCopied { get; set; }
	public bool SelectionEnabled
	{
		get => selectionEnabled;
		set
		{
			if (selectionEnabled == value)
				return;
			// The selection is cleared while selectionEnabled is still true, so any highlight
			// deferred during the selection is applied before the mode turns off.
			selectionVersion++;
			if (!value)
				ClearSelection();
			selectionEnabled = value;
			ApplyNativeSelectionMode();
			SelectionModeChanged?.Invoke(value);
		}
	}

	void ApplyNativeSelectionMode()
	{
		if (selectionView is not null)
			selectionView.IsTextSelectionEnabled = selectionEnabled;
	}
	/// <summary>
	/// Captures the version now and checks it again on the main thread, so a copy is not reported
	/// after selection mode was turned off or the content changed in between.
	/// </summary>
	internal void NativeTextCopied()
	{ int version = selectionVersion; Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => { if (selectionEnabled && version == selectionVersion) TextCopied?.Invoke(); }); }
	public Action? SelectionStarted { get; set; }
	public string PlainText => FormattedText is null ? Text ?? "" :
		string.Concat(FormattedText.Spans.Select(s => s.Text));

	/// <summary>
	/// Converts the native selection start into a plain-text offset by summing the lengths of the
	/// runs before the run holding it. The result is null unless start plus length fits inside
	/// PlainText.
	/// </summary>
	public (int Start, int Length)? SelectedRange()
	{
		if (!selectionEnabled)
			return null;
		if (Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.TextBlock native
			|| string.IsNullOrEmpty(native.SelectedText))
			return null;
		int start = 0;
		foreach (var run in native.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>())
		{
			if (native.SelectionStart.Offset <= run.ContentEnd.Offset)
			{
				// The offset inside the containing run is clamped to that run's text length.
				start += Math.Clamp(native.SelectionStart.Offset - run.ContentStart.Offset, 0, run.Text.Length);
				break;
			}
			start += run.Text.Length;
		}
		int length = native.SelectedText.Length;
		return start >= 0 && length > 0 && start <= PlainText.Length - length ? (start, length) : null;
	}
	/// <summary>
	/// Runs on every native selection change. A non-empty selection reports SelectionStarted; an
	/// empty one replays a text update that was deferred while text was selected.
	/// </summary>
	internal void NativeSelectionChanged()
	{
		if (applyingStyle)
			return;
		if (SelectedRange() is not null)
		{
			SelectionStarted?.Invoke();
			return;
		}
		if (Presentation.NeedsRefresh(false))
		{
			Presentation.Presented();
			Handler?.UpdateValue(nameof(FormattedText));
		}
	}
	/// <summary>
	/// applyingStyle is saved and restored rather than reset to false, so nested calls keep
	/// suppression until the outermost call finishes.
	/// </summary>
	internal void WithStyleUpdate(Action update)
	{
		// MAUI rebuilds FormattedText whenever a text/style property changes;
		// the native selection is preserved through that round trip.
		var selection = SelectedRange();
		bool previous = applyingStyle;
		applyingStyle = true;
		try
		{
			update();
			Handler?.UpdateValue(nameof(FormattedText));
			if (selection is (var start, var length))
				RestoreSelection(start, length);
			Presentation.Presented();
		}
		finally { applyingStyle = previous; }
	}

	void RestoreSelection(int start, int length)
	{
		if (Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock native)
			native.Select(PointerAt(start, native), PointerAt(start + length, native));
	}

	public void ClearSelection()
	{
		if (Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBlock native)
			native.Select(native.ContentStart, native.ContentStart);
		NativeSelectionChanged();
	}

	/// <summary>
	/// Bumping the version and clearing the selection before the new context applies keeps an old
	/// selection or copy callback from applying to the new text.
	/// </summary>
	protected override void OnBindingContextChanged()
	{
		selectionVersion++;
		ClearSelection();
		base.OnBindingContextChanged();
		Handler?.UpdateValue(nameof(FormattedText));
	}

	protected override void OnHandlerChanged()
	{
		base.OnHandlerChanged();
		// Unsubscribes from the previous TextBlock so a replaced native view no longer raises
		// selection events here.
		if (selectionView is not null)
			selectionView.SelectionChanged -= WindowsSelectionChanged;
		selectionView = Handler?.PlatformView as Microsoft.UI.Xaml.Controls.TextBlock;
		if (selectionView is not null)
		{
			selectionView.IsTextSelectionEnabled = selectionEnabled;
			selectionView.SelectionChanged += WindowsSelectionChanged;
		}
		ApplyNativeSelectionMode();
	}
	void WindowsSelectionChanged(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => NativeSelectionChanged();

	public static void Configure(IMauiHandlersCollection handlers)
	{
		new Label();
		foreach (var property in new[] { nameof(Label.FormattedText), nameof(Label.Text) })
		LabelHandler.Mapper.ModifyMapping<ILabel, ILabelHandler>(
			property, (handler, view, previous) =>
			{
				// When a selection exists, the text update is skipped entirely so the selection is
				// not lost. The policy remembers it, and NativeSelectionChanged reapplies
				// FormattedText after the selection is cleared.
				if (view is ReaderTextLabel readerLabel && !readerLabel.applyingStyle
					&& readerLabel.Presentation.DeferHighlight(readerLabel.SelectedRange() is not null))
				{ readerLabel.SelectionStarted?.Invoke(); return; }
				previous?.Invoke(handler, view);
				if (view is ReaderTextLabel activeLabel)
					activeLabel.Presentation.Presented();
			});
		// Style properties still apply at once, but through WithStyleUpdate so the selected range
		// is restored afterwards.
		foreach (var property in new[] { "Font", nameof(Label.TextColor),
			nameof(Label.LineHeight), nameof(Label.Padding) })
		LabelHandler.Mapper.ModifyMapping<ILabel, ILabelHandler>(property,
			(handler, view, previous) =>
			{
				if (view is ReaderTextLabel label) label.WithStyleUpdate(() =>
					previous?.Invoke(handler, view));
				else previous?.Invoke(handler, view);
			});
	}
	/// <summary>
	/// Walks the runs, subtracting each run's length. For example, with runs "abc" and "de", offset
	/// 4 passes the first run with 1 left and lands one position into "de". Offsets beyond every
	/// run map to the end of the content.
	/// </summary>
	static Microsoft.UI.Xaml.Documents.TextPointer PointerAt(int offset, Microsoft.UI.Xaml.Controls.TextBlock native)
	{
		foreach (var run in native.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>())
		{
			if (offset <= run.Text.Length)
				return run.ContentStart.GetPositionAtOffset(offset, Microsoft.UI.Xaml.Documents.LogicalDirection.Forward);
			offset -= run.Text.Length;
		}
		return native.ContentEnd;
	}
}

/// <summary>
/// Holds a single flag: DeferHighlight sets it when an update was skipped because text was
/// selected, NeedsRefresh reports it once nothing is selected, and Presented clears it after the
/// text is applied.
/// </summary>
public sealed class ReaderTextSelectionPolicy
{
	bool deferred;

	public bool DeferHighlight(bool selected)
	{
		if (selected) deferred = true;
		return selected;
	}
	public bool NeedsRefresh(bool selected) => deferred && !selected;
	public void Presented() => deferred = false;
}
