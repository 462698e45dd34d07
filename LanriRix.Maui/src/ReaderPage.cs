/*
 * Reads a book aloud while showing its text in a web view, and keeps the on-screen position, the
 * saved progress and a synced reading position in step. The constructor flattens the chapters into
 * one list of non-blank paragraphs, where each paragraph's list index is its playback index. It
 * then builds the web text view, the toolbars and the progress slider, and subscribes to playback
 * events. Playback callbacks arrive on other threads and are moved to the main thread, where they
 * are checked against the current playback token before they move the position, highlight words or
 * scroll. Most position changes pass through PresentReadingTransition, which redraws highlights
 * and progress, reports the position to sync and requests scrolling. The first OnAppearing
 * restores the saved position and starts remote sync; CloseReader tears everything down, and the
 * closed flag makes later callbacks do nothing.
 */
using Leggio.Core;
using Leggio.Maui.Platforms.Windows;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace LanriRix.Maui;

public sealed class ReaderPage : ContentPage
{
	/// <summary>
	/// Bindable so the font size can be bound one way; the default of 20 holds only until the
	/// constructor loads the per-book font from ReaderSettings.
	/// </summary>
	static readonly BindableProperty ReaderFontProperty = BindableProperty.Create(
			nameof(ReaderFont),
			typeof(double),
			typeof(ReaderPage),
			20d,
			BindingMode.OneWay);
	/// <summary>
	/// Word highlights for voices whose id starts with "pocket:" are posted after this delay
	/// instead of drawn at once. The delayed callback checks the token and the visibility
	/// generation again before it draws.
	/// </summary>
	static readonly TimeSpan PocketHighlightTrialDelay = TimeSpan.FromMilliseconds(500);
	readonly ReaderSentenceScrollQueue sentenceScrollQueue =
		new ReaderSentenceScrollQueue();
	/// <summary>
	/// Posts delayed highlight actions onto the main thread. Invalidate is called on every
	/// visibility change and in ClearWordHighlight, so a pending highlight from earlier playback
	/// does not draw later.
	/// </summary>
	readonly PlaybackDelivery delayedHighlight = new PlaybackDelivery(
		MainThread.BeginInvokeOnMainThread);
	long fontLayoutStarted;
	readonly BookContent book;
	/// <summary>
	/// The latest position flush. FlushPositionAsync joins a new flush with one still running, so
	/// awaiting this field waits for every flush started so far.
	/// </summary>
	Task pendingPositionFlush = Task.CompletedTask;
	readonly BookAnnotationStore annotations;
	readonly Grid readerRoot;
	readonly Grid readerToolSurface;
	Border? readerToolPopover;
	BoxView? searchDismissArea;
	BookAnnotationsPanel? annotationsPanel;
	NavigationPage? annotationsNavigation;
	ImageButton? bookmarksButton;
	ImageButton? notesButton;
	/// <summary>
	/// Each opener (annotations, chapters, search) has its own operation object. RunAsync receives
	/// the opening body and an error handler that runs when the body throws.
	/// </summary>
	readonly ChapterIndexOperation annotationsOpening = new ChapterIndexOperation();
	readonly ChapterIndexOperation chapterOpening = new ChapterIndexOperation();
	readonly ReaderPageLayout layout;
	/// <summary>
	/// Non-blank paragraphs across all chapters, in reading order. PlaybackIndex equals the list
	/// index, and ChapterIndex and ParagraphIndex still point into the unfiltered chapter lists.
	/// </summary>
	readonly List<ReaderParagraph> paragraphs;
	readonly int[] paragraphWords;
	/// <summary>
	/// Prefix sums of paragraphWords, one entry longer than the paragraph list. Entry i holds the
	/// word count before paragraph i, and the last entry holds the book total. For example, counts
	/// [3,5,2] give [0,3,8,10].
	/// </summary>
	readonly int[] paragraphWordOffsets;
	readonly ReaderReadingPosition reading;
	/// <summary>
	/// True only right after a Restore transition has been presented. It is passed to the scroll
	/// calls and cleared by the next transition, or when PresentWord follows text while the reader
	/// is hidden.
	/// </summary>
	bool alignRestoredPositionAtTop;
	readonly ReaderProgressSeam progressSeam;
	readonly ReadingPositionSyncCoordinator positionSync;
	readonly string syncBookId;
	readonly ReadingTimeEstimator readingTime = new ReadingTimeEstimator(
		new PreferencesReadingTimeProfileStore());
	/// <summary>
	/// Timing samples for paragraphs queued for speech, keyed by token. They are registered when
	/// text is queued, stamped when playback starts, and removed and recorded on finish or PCM
	/// consumption. They are cleared on every interruption, so a partly spoken paragraph is never
	/// recorded.
	/// </summary>
	readonly Dictionary<PlaybackToken, ActiveReadingSample> readingSamples = new Dictionary<PlaybackToken, ActiveReadingSample>();
	readonly PcmPlaybackProgress piperPlaybackProgress = new PcmPlaybackProgress();
	readonly ReaderAutoScrollPolicy autoScroll = new ReaderAutoScrollPolicy();
	readonly IReaderPlayback speech;
	readonly ReaderSelectionPlayback selectionPlayback;
	readonly ReaderWebView text;
	readonly AssistiveMode assistiveMode = new AssistiveMode();
	IDisposable? screenReaderLease;
	ImageButton? searchButton;
	readonly BookSearchState searchState = new BookSearchState();
	BookSearchPage? activeSearchPage;
	BookSearchPanel? activeSearchPanel;
	readonly ChapterIndexOperation searchOpening = new ChapterIndexOperation();
	ImageButton? fontButton;
	ImageButton? voiceButton;
	/// <summary>
	/// The view to focus when this page reappears after a modal or panel closes. When it is the
	/// text view, the web view's navigation anchor receives focus instead.
	/// </summary>
	View? modalReturnFocus;
	readonly Label estimatedElapsed = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center };
	readonly Label estimatedRemaining = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End };
	readonly ImageButton play;
	readonly Slider readingProgress;
	readonly Border fontPanel;
	bool initialized = false;
	bool closed;
	/// <summary>
	/// Cancellation for the gap between paragraphs. It is swapped out with Interlocked.Exchange
	/// when cancelled, so only one pending pause can start speech.
	/// </summary>
	CancellationTokenSource? paragraphPause;
	/// <summary>
	/// Cancellation for a single tap that is waiting to see whether a double tap follows. The
	/// commit step checks that this field still refers to its own source.
	/// </summary>
	CancellationTokenSource? pendingSingleTap;
	bool pageVisible;
	bool selectingText;
	ImageButton? textSelectionButton;
	bool windowActive = true;
	/// <summary>
	/// Equal to pageVisible &amp;&amp; windowActive &amp;&amp; !closed, recomputed in
	/// RefreshReaderVisibility. readerVisibilityGeneration is incremented on every change, so work
	/// captured under an older generation can be recognised and dropped.
	/// </summary>
	bool readerVisible = true;
	int readerVisibilityGeneration;
	/// <summary>
	/// Set while this code writes the slider value itself, so that the ValueChanged handler ignores
	/// moves it did not receive from the user.
	/// </summary>
	bool projectingProgress;
	/// <summary>
	/// rate and voice hold the settings last loaded by ApplySettings. activeVoice is the voice the
	/// current playback was started with, and it can differ from voice until playback restarts.
	/// </summary>
	double rate;
	string voice = "";
	WindowsReaderManualScrollMonitor? windowsReaderScrollMonitor;
	IDisposable? portableMediaLease;
	Shell? navigationShell;
	Window? ownerWindow;
	readonly IReadOnlyList<BookTableOfContentsEntry> tableOfContents;

	public double ReaderFont
	{
		get => (double)GetValue(ReaderFontProperty);
		private set => SetValue(ReaderFontProperty, value);
	}
	bool performanceTesting;
	string activeVoice = "";
	/// <summary>
	/// When speech starts partway through a paragraph, the engine receives only the text from the
	/// sentence offset onward, so its word offsets are relative to that substring. PresentWord adds
	/// resumedTextOffset back for this token only. For example, a sentence at 120 plus an engine
	/// offset of 5 gives paragraph offset 125.
	/// </summary>
	PlaybackToken resumedToken = new PlaybackToken(-1, -1);
	int resumedTextOffset;
	internal string BookId => book.Id;

	/// <summary>
	/// Order matters here: the paragraph list must exist before the reading position, sync
	/// coordinator, word counts and web view are built. Playback events are subscribed only after
	/// the whole layout exists. The defaults are a phone layout and playback from
	/// ReaderPlaybackFactory.
	/// </summary>
	public ReaderPage(BookContent book, IReaderPlayback? playback = null, ReaderPageLayout? layout = null)
	{
		ReaderFont = ReaderSettings.Font(book.Id);
		this.book = book;
		annotations = new BookAnnotationStore(book.Id);
		this.layout = layout ?? ReaderPageLayout.Phone;
		// With controls at the top the page title is left empty; otherwise the book title is
		// shown.
		Title = this.layout.ControlsPlacement == ReaderControlsPlacement.Top
			? string.Empty
			: book.Title;
		speech = playback ?? ReaderPlaybackFactory.Create();
		selectionPlayback = new ReaderSelectionPlayback(
			speech,
			MainThread.BeginInvokeOnMainThread);
		// Only entries that resolve to a paragraph are kept, so the chapter button is offered only
		// when at least one entry can be navigated to.
		tableOfContents = book.AvailableTableOfContents
			.Where(entry => book.FirstParagraphFor(entry) != null)
			.ToList();
		SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.Container);
		// The chapter and in-chapter indexes are captured before blank paragraphs are filtered
		// out, and the playback index is numbered after filtering. For example, chapter 0 with
		// ["A", "  ", "B"] yields playback 0 at (0,0) and playback 1 at (0,2).
		paragraphs = book.Chapters
			.SelectMany((c, ci) => c.Paragraphs.Select((p, pi) => new
				{
					Text = p,
					ChapterIndex = ci,
					ParagraphIndex = pi
				}))
			.Where(p => !string.IsNullOrWhiteSpace(p.Text))
			.Select((p, playbackIndex) => new ReaderParagraph(
				p.Text,
				p.ChapterIndex,
				p.ParagraphIndex,
				playbackIndex))
			.ToList();
		// Error reports from prepared playback are enriched with the book id and the chapter and
		// paragraph that a token points to. A token outside the paragraph list adds no context.
		if (speech is PreparedSpeechPlayback prepared)
			prepared.DiagnosticContext = token =>
			{
				if (token.ParagraphIndex < 0 ||
					token.ParagraphIndex >= paragraphs.Count)
					return null;
				var paragraph = paragraphs[token.ParagraphIndex];
				return ErrorContext.Create(
					("bookId", book.Id),
					("chapterIndex",
						paragraph.ChapterIndex.ToString()),
					("paragraphInChapter",
						paragraph.ParagraphIndex.ToString()));
			};
		reading = new ReaderReadingPosition(paragraphs.Count);
		// The sync id is computed from the paragraph texts, not from book.Id. It is the id passed
		// to position sync, the web view and text anchors.
		syncBookId = ReadingPositionSyncCoordinator.StableBookId(paragraphs.Select(p => p.Text));
		// A device id is created once as a 32-digit GUID without dashes ("N" format) and stored in
		// preferences, so later reader pages reuse the same id.
		var deviceId = Preferences.Get("reading-position-sync.device-id", "");
		if (string.IsNullOrWhiteSpace(deviceId))
		{
			deviceId = Guid.NewGuid().ToString("N");
			Preferences.Set("reading-position-sync.device-id", deviceId);
		}
		positionSync = new ReadingPositionSyncCoordinator(
			new ICloudDriveReadingPositionStore(deviceId, book.Id),
			deviceId,
			0,
			paragraphs.Count,
			EstimateReadingTime);
		paragraphWords = paragraphs.Select(paragraph => ReadingWordCount.Count(paragraph.Text)).ToArray();
		paragraphWordOffsets = new int[paragraphWords.Length + 1];
		// Builds the prefix sums used by EstimateReadingTime: offsets[i + 1] = offsets[i] +
		// words[i].
		for (var i = 0; i < paragraphWords.Length; i++) paragraphWordOffsets[i + 1] = paragraphWordOffsets[i] + paragraphWords[i];
		progressSeam = new ReaderProgressSeam(paragraphs.Count);
		// The maximum is at least 1 so the range stays valid for books with zero or one paragraph.
		// The slider is disabled unless there are at least two paragraphs.
		readingProgress = new Slider(0, Math.Max(paragraphs.Count - 1, 1), 0)
		{
			IsEnabled = paragraphs.Count > 1
		};
		SemanticProperties.SetHint(readingProgress, UiText.ProgressHint);
		readingProgress.DragStarted += (_, _) =>
		{
			positionSync.IsReaderActive = true;
			progressSeam.BeginDrag();
		};
		// Programmatic moves are ignored. A user move shows the preview paragraph in the time
		// labels and accessibility text, and runs the release path at once when Adjust reports
		// that the change commits without waiting for DragCompleted.
		readingProgress.ValueChanged += (_, eventArgs) =>
		{
			if (projectingProgress)
				return;
			positionSync.IsReaderActive = true;
			var adjustment = progressSeam.Adjust(eventArgs.NewValue);
			UpdateProgressPresentation(adjustment.Preview.ParagraphIndex);
			if (adjustment.CommitImmediately)
				CommitProgressRelease();
		};
		readingProgress.DragCompleted += (_, _) => CommitProgressRelease();
		text = new ReaderWebView(paragraphs, syncBookId, ReaderFont);
		// While text selection mode is on, taps and double taps are ignored so they do not move
		// the reading position. A single tap is delayed so that a double tap can cancel it.
		text.Tapped += index =>
		{
			if (!selectingText) ScheduleSingleTap(index);
		};
		text.Activated += index =>
		{
			if (!selectingText) HandleDoubleTap(index);
		};
		text.ManualScroll += () => SuspendAutomaticScroll("web-manual-input");
		text.SelectionStarted += () =>
		{
			CancelPendingSingleTap();
			SuspendAutomaticScroll("text-selection");
		};
		// Copying text ends selection mode.
		text.TextCopied += () => SetTextSelection(false);
		// Readiness, size changes and a rebuilt document can each make the layout usable.
		// OnParagraphLayoutCompleted itself checks readiness and non-zero size.
		text.Ready += OnParagraphLayoutCompleted;
		text.DocumentRebuilt += RestoreSavedWebPosition;
		text.SizeChanged += (_, _) => OnParagraphLayoutCompleted();
		var placeControlsAtBottom =
			this.layout.ControlsPlacement == ReaderControlsPlacement.Bottom;
		ReaderPlaybackToolbar? playbackToolbar = null;
		// The toolbar receives callbacks for chapters, previous, play/pause, next and voice. The
		// voice page gets PauseForVoice to stop playback and ApplySettings to reload the choice.
		// Chapters and voice record which button should regain focus after the modal closes.
		playbackToolbar = new ReaderPlaybackToolbar(
			placeControlsAtBottom,
			tableOfContents.Count > 0,
			async () =>
			{
				modalReturnFocus = playbackToolbar?.Chapters;
				await OpenChapterIndexAsync();
			},
			() => MoveTo(reading.ParagraphIndex - 1),
			() => Toggle(),
			() => MoveTo(reading.ParagraphIndex + 1),
			async () =>
			{
				modalReturnFocus = voiceButton;
				await Navigation.PushModalAsync(new NavigationPage(new VoicePage(book.Id, ReaderSettings.Language(book), PauseForVoice, ApplySettings, book.Language, () => speech.State)));
			});
		play = playbackToolbar.PlayPause;
		voiceButton = playbackToolbar.Voice;

		// With controls at the bottom, the shell back button uses a themed icon with no text, and
		// the reader tools sit in the right-hand column of the shell title bar.
		if (placeControlsAtBottom)
		{
			var backButton = new BackButtonBehavior
			{
				TextOverride = string.Empty
			};
			backButton.SetAppTheme(
				BackButtonBehavior.IconOverrideProperty,
				ImageSource.FromFile("ui_back_light.png"),
				ImageSource.FromFile("ui_back_dark.png"));
			Shell.SetBackButtonBehavior(this, backButton);
			var topTitleBar = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				HorizontalOptions = LayoutOptions.Fill,
				HeightRequest = 48
			};
			topTitleBar.Add(CreateReaderTools(), 1, 0);
			Shell.SetTitleView(this, topTitleBar);
		}
		Grid? controlsGrid = null;
		// With controls at the top, one row holds the playback toolbar on the left and the tools
		// on the right. The progress grid is placed into the star middle column further down.
		if (!placeControlsAtBottom)
		{
			controlsGrid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				ColumnSpacing = 8,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Center
			};
			controlsGrid.Add(playbackToolbar);
			controlsGrid.Add(CreateReaderTools(), 2, 0);
		}
		var controls = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			},
			Padding = new Thickness(4, 8),
			HorizontalOptions = LayoutOptions.Fill
		};
		// The controls grid is declared with two rows, and both branches trim it to a single row.
		if (placeControlsAtBottom)
		{
			controls.RowDefinitions.Clear();
			controls.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			controls.Padding = new Thickness(4, 0);
			controls.Add(playbackToolbar);
		}
		else
		{
			controls.RowDefinitions.RemoveAt(1);
			controls.Add(controlsGrid);
		}
		var progress = new Grid
		{
			Padding = placeControlsAtBottom ? new Thickness(8, 0) : new Thickness(8, 4, 8, 8),
			RowSpacing = 0,
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 10,
			HorizontalOptions = LayoutOptions.Fill
		};
		if (placeControlsAtBottom)
		{
			progress.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readingProgress.HeightRequest = 32;
			readingProgress.MinimumHeightRequest = 32;
			readingProgress.VerticalOptions = LayoutOptions.Center;
			progress.Add(estimatedElapsed, 0, 0);
			progress.Add(readingProgress, 1, 0);
			progress.Add(estimatedRemaining, 2, 0);
		}
		else
		{
			progress.Add(estimatedElapsed);
			progress.Add(readingProgress, 1, 0);
			progress.Add(estimatedRemaining, 2, 0);
		}
		// Only the top layout creates controlsGrid. There the progress bar is made compact and
		// sits inside the controls row instead of getting a row of its own.
		if (controlsGrid is not null)
		{
			progress.Padding = new Thickness(8, 0);
			progress.VerticalOptions = LayoutOptions.Center;
			progress.HeightRequest = 32;
			progress.MinimumWidthRequest = 0;
			readingProgress.MinimumWidthRequest = 0;
			controlsGrid.Add(progress, 1, 0);
		}
		var sizeLabel = new Label
		{
			Text = $"{ReaderFont:0}",
			VerticalOptions = LayoutOptions.Center,
			WidthRequest = 40,
			HorizontalTextAlignment = TextAlignment.Center
		};
		SemanticProperties.SetDescription(
			sizeLabel,
			UiText.Format(UiText.TextSizeValue, sizeLabel.Text));
		fontPanel = new Border
		{
			IsVisible = false,
			HorizontalOptions = LayoutOptions.Center,
			Padding = 4,
			Content = new HorizontalStackLayout
			{
				Ui.Icon("textformat.size.smaller", UiText.SmallerText, () => ChangeFont(-2)),
				sizeLabel,
				Ui.Icon("textformat.size.larger", UiText.LargerText, () => ChangeFont(2))
			}
		};
		// The reading column is capped at 820 wide. It gets less bottom padding when the controls
		// sit below it.
		var readerLayout = new Grid
		{
			Padding = placeControlsAtBottom ? new Thickness(12, 4, 12, 0) : new Thickness(12, 4),
			MaximumWidthRequest = 820
		};
		// This surface layers popovers and the search dismiss area over the text. Resizing it
		// refits any open popover.
		readerToolSurface = new Grid();
		readerToolSurface.Add(text);
		readerToolSurface.SizeChanged += (_, _) => ResizeToolPopover();
		// Top placement orders the rows as controls, font panel, text. Bottom placement orders
		// them as font panel, text, progress, controls, with the text in the star row in both
		// cases.
		if (this.layout.ControlsPlacement == ReaderControlsPlacement.Top)
		{
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			readerLayout.Add(controls);
			readerLayout.Add(fontPanel, 0, 1);
			readerLayout.Add(readerToolSurface, 0, 2);
		}
		else
		{
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readerLayout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			readerLayout.Add(fontPanel);
			readerLayout.Add(readerToolSurface, 0, 1);
			readerLayout.Add(progress, 0, 2);
			readerLayout.Add(controls, 0, 3);
		}
		readerRoot = new Grid();
		readerRoot.Add(readerLayout);
		Content = readerRoot;
		speech.Started += OnStarted;
		speech.PcmSegmentReady += OnPcmSegmentReady;
		speech.PcmSegmentConsumed += OnPcmSegmentConsumed;
		// State changes can come from any thread. They are applied on the main thread and ignored
		// once the reader is closed, and Update(false) refreshes controls without saving progress.
		speech.StateChanged += _ => MainThread.BeginInvokeOnMainThread(() =>
		{
			if (!closed) Update(false);
		});
		speech.Word += OnWord;
		speech.Finished += OnFinished;
		speech.Failed += ShowFailure;

		// Steps the font by ±2 within 14–36. When the clamp leaves the size unchanged, nothing is
		// saved or logged; for example, 36 + 2 clamps back to 36 and returns. Otherwise the size
		// is saved per book, applied to the view, shown in the label and its description, and the
		// handler time is logged.
		void ChangeFont(int delta)
		{
			var font = Math.Clamp(ReaderFont + delta, 14d, 36d);
			if (font == ReaderFont)
				return;
			var started = System.Diagnostics.Stopwatch.GetTimestamp();
			ReaderSettings.SetFont(book.Id, font);
			ApplyFont(font);
			sizeLabel.Text = $"{font:0}";
			SemanticProperties.SetDescription(
				sizeLabel,
				UiText.Format(UiText.TextSizeValue, sizeLabel.Text));
			PlaybackLog.Write(
				"reader.font.apply", reading.Token.SessionId,
				reading.ParagraphIndex, null,
				FormattableString.Invariant(
					$"font={font};paragraphs={paragraphs.Count};handlerMs={System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:F1}"));
		}
	}

	/// <summary>
	/// Runs once in each constructor path, for whichever placement is in use. It keeps references
	/// to the tool buttons so that focus can return to them when panels close. The selection button
	/// is styled now and again whenever its handler changes.
	/// </summary>
	ReaderToolsToolbar CreateReaderTools()
	{
		var tools = new ReaderToolsToolbar(
			async () => await OpenBookSearchAsync(),
			ToggleFont,
			async () => await OpenAnnotationsAsync(BookAnnotationKind.Bookmark),
			async () => await OpenAnnotationsAsync(BookAnnotationKind.Note),
			() => SetTextSelection(!selectingText),
			paragraphs.Count > 0);
		textSelectionButton = tools.SelectText;
		textSelectionButton.HandlerChanged += (_, _) => PresentTextSelection();
		PresentTextSelection();
		searchButton = tools.Search;
		fontButton = tools.TextSize;
		bookmarksButton = tools.Bookmarks;
		notesButton = tools.Notes;
		return tools;
	}

	/// <summary>
	/// Starts the timing sample only for the current token, so a late start event from stopped
	/// playback is ignored.
	/// </summary>
	void OnStarted(PlaybackToken token) => MainThread.BeginInvokeOnMainThread(() =>
	{
		if (!Valid(token))
			return;
		StartReadingSample(token);
		Update();
	});

	/// <summary>
	/// Selection playback handles its own tokens first. For reader tokens, piperPlaybackProgress
	/// decides whether another paragraph should be queued behind the one just prepared; when it
	/// returns nothing and the session is still active, the PCM session is ended. Otherwise the
	/// next paragraph is appended with the current rate, voice and paragraph pause. Pocket voices
	/// register the sample here because their position follows the spoken text rather than
	/// consumption.
	/// </summary>
	void OnPcmSegmentReady(PlaybackToken token) => MainThread.BeginInvokeOnMainThread(() =>
	{
		if (selectionPlayback.EndWhenReady(token))
			return;
		if (!piperPlaybackProgress.SegmentReady(token, out var next))
		{
			if (piperPlaybackProgress.IsActive(token))
				speech.EndPcmSession(token);
			return;
		}
		var pause = ReaderSettings.ParagraphPause(activeVoice);
		PlaybackLog.Write(
			"piper.pcm.prefetch.next", token.SessionId,
			next.ParagraphIndex, null,
			$"after={token.ParagraphIndex};words={paragraphWords[next.ParagraphIndex]};pause={pause:0.0}");
		if (activeVoice.StartsWith("pocket:", StringComparison.Ordinal))
			RegisterReadingSample(next, paragraphs[next.ParagraphIndex].Text);
		speech.AppendPiper(paragraphs[next.ParagraphIndex].Text, next, (float)rate, activeVoice, pause);
	});

	/// <summary>
	/// Called when a PCM segment has finished playing. Tokens that are no longer current are
	/// rejected, except for a pocket voice whose session is still active on an open reader. The
	/// audio duration is recorded as the reading sample.
	/// </summary>
	void OnPcmSegmentConsumed(PlaybackToken token, TimeSpan audioDuration) => MainThread.BeginInvokeOnMainThread(() =>
	{
		if (ReaderSelectionPlayback.Owns(token))
			return;
		PlaybackLog.Write(
			"PCM-UI-DIAG.consumed.received", token.SessionId,
			token.ParagraphIndex, null,
			$"token={token.SessionId}:{token.ParagraphIndex};active={reading.Token.SessionId}:{reading.Token.ParagraphIndex};position={reading.ParagraphIndex}");
		var pocket = activeVoice.StartsWith("pocket:", StringComparison.Ordinal);
		if (!Valid(token) &&
			(!pocket || closed || !piperPlaybackProgress.IsActive(token)))
		{
			PlaybackLog.Write(
				"PCM-UI-DIAG.consumed.rejected", token.SessionId,
				token.ParagraphIndex, null,
				$"reason=invalid-token;active={reading.Token.SessionId}:{reading.Token.ParagraphIndex};position={reading.ParagraphIndex}");
			return;
		}
		RecordPcmSample(token, audioDuration);
		// Pocket voices stop here; their position moves in PresentWord through TryFollowPcmText
		// instead of advancing on consumption.
		if (pocket)
			return;
		// Other voices advance to the next paragraph when its audio is consumed. If the advance is
		// refused, for example at the end of the book, the PCM session is ended.
		if (reading.TryAdvanceAtConsumption(token, out var transition))
		{
			PresentReadingTransition(transition);
			RegisterReadingSample(transition.Token, paragraphs[transition.ParagraphIndex].Text);
			Update(false);
			return;
		}
		PlaybackLog.Write(
			"PCM-UI-DIAG.consumed.rejected", token.SessionId,
			token.ParagraphIndex, null,
			$"reason=position-rejected;position={reading.ParagraphIndex};paragraphCount={paragraphs.Count}");
		speech.EndPcmSession(token);
	});

	/// <summary>
	/// The visibility generation is captured on the calling thread, before the main-thread hop. A
	/// word spoken before the reader was hidden therefore compares unequal later and is not drawn.
	/// </summary>
	void OnWord(PlaybackToken token, int start, int length)
	{
		if (ReaderSelectionPlayback.Owns(token))
			return;
		var visibility = readerVisibilityGeneration;
		MainThread.BeginInvokeOnMainThread(() => PresentWord(token, start, length, visibility));
	}

	/// <summary>
	/// Maps a spoken word to a sentence and highlight. Pocket words are dropped while the reader is
	/// hidden or after a visibility change. A stale token is accepted only for pocket voices, and
	/// only when the reading position can follow it into the next paragraph; that move is presented
	/// if the reader is visible, and otherwise only reported to sync. Highlights are delayed for
	/// pocket voices. A sentence change saves progress, reports sync and updates the accessible
	/// position.
	/// </summary>
	void PresentWord(PlaybackToken token, int start, int length, int visibility)
	{
		var pocket = activeVoice.StartsWith("pocket:", StringComparison.Ordinal);
		if (closed)
			return;
		if (length > 0 && pocket &&
			(!readerVisible || visibility != readerVisibilityGeneration))
			return;
		ReaderPositionTransition? followed = null;
		if (!Valid(token))
		{
			if (!pocket || !reading.TryFollowPcmText(token, out var follow))
				return;
			followed = follow;
		}
		var paragraph = paragraphs[token.ParagraphIndex];
		// Restores a paragraph-relative offset for the token that started mid-paragraph; see
		// resumedTextOffset.
		var offset = start + (token == resumedToken ? resumedTextOffset : 0);
		if (text.SentenceAt(token.ParagraphIndex, offset) is not { } sentence)
			return;
		var sentenceChanged = reading.SetSentence(token, sentence.Index);
		if (followed is { } transition)
		{
			if (readerVisible)
			{
				PresentReadingTransition(transition);
				Update(false);
			}
			else
			{
				alignRestoredPositionAtTop = false;
				positionSync.IsReaderActive = true;
				ReportSemanticPosition(transition);
			}
		}
		var highlight = ReaderWordHighlight.Range(
			activeVoice,
			paragraph.Text.Length,
			offset,
			length,
			sentence);
		// Runs either at once or after the pocket delay, so it checks the token, visibility and
		// generation again before drawing into both the paragraph model and the web view.
		void PresentHighlight()
		{
			if (!Valid(token) || !readerVisible ||
				visibility != readerVisibilityGeneration)
				return;
			paragraph.Highlight(highlight.Location, highlight.Length);
			text.Highlight(token.ParagraphIndex, highlight.Location, highlight.Length);
		}
		if (readerVisible)
		{
			if (pocket && highlight.Length > 0)
				delayedHighlight.PostDelayed(PresentHighlight, PocketHighlightTrialDelay);
			else
				PresentHighlight();
		}
		if (sentenceChanged)
		{
			ReaderSettings.SetReadingProgress(
				book.Id,
				reading.ParagraphIndex,
				sentence.Index,
				false);
			// When the position followed into a new paragraph, the transition was already reported
			// through PresentReadingTransition or ReportSemanticPosition, so it is not reported
			// twice.
			if (followed is null)
				positionSync.ReportAction(
					syncBookId,
					reading.ParagraphIndex,
					sentence.Index);
			if (readerVisible)
				UpdateAccessiblePosition();
			PlaybackLog.Write(
				"reader.sentence.presented", token.SessionId,
				token.ParagraphIndex, null,
				$"sentence={sentence.Index};offset={sentence.Start};length={sentence.Length}");
		}
		// Non-pocket voices queue a scroll on every word, and pocket voices only when the sentence
		// changes. QueueSentenceScroll merges repeated requests.
		if (sentenceChanged || !activeVoice.StartsWith("pocket:", StringComparison.Ordinal))
			QueueSentenceScroll();
	}

	/// <summary>
	/// Selection playback handles its own tokens first. Stale tokens are handled as in the
	/// consumption callback. Local voices advance paragraphs in the PCM callbacks, so their finish
	/// only refreshes the controls. Other voices move to the next paragraph after the configured
	/// pause; at the end of the book the position is cleared and speech stops.
	/// </summary>
	void OnFinished(PlaybackToken token) => MainThread.BeginInvokeOnMainThread(() =>
	{
		if (selectionPlayback.Finish(token))
		{
			if (!closed)
			{
				Update(false);
				ReleaseInactiveAudioSession();
			}
			return;
		}
		if (!Valid(token) &&
			(!activeVoice.StartsWith("pocket:", StringComparison.Ordinal) ||
				closed || !piperPlaybackProgress.IsActive(token)))
			return;
		RecordLifecycleSample(token);
		if (ReaderPlaybackFactory.IsLocalVoice(activeVoice))
		{
			Update();
			ReleaseInactiveAudioSession();
			return;
		}
		if (reading.TryAdvanceAtConsumption(token, out var transition))
		{
			PresentReadingTransition(transition);
			BeginNextParagraph(transition.Token);
			return;
		}
		reading.Clear(ReaderPositionCause.Pause, clearProgress: true);
		speech.Stop();
		Update();
		ReleaseInactiveAudioSession();
	});

	/// <summary>
	/// An async void event handler, so it does nothing once closed. The position is cleared with
	/// the Failed cause before the alert is awaited, so the controls already show the stopped state
	/// while the message is on screen.
	/// </summary>
	async void ShowFailure(string message)
	{
		if (closed)
			return;
		InvalidateReadingSamples();
		PresentReadingTransition(reading.Clear(
			ReaderPositionCause.Failed,
			clearProgress: true));
		Update();
		ReleaseInactiveAudioSession();
		await ErrorAlert.DisplayErrorAsync(
			this,
			UiText.ReadingInterrupted,
			message,
			UiText.OK,
			null);
	}
	/// <summary>
	/// Every appearance recomputes visibility and leases screen reader notifications. Later
	/// appearances reapply settings, which a voice modal may have changed, and restore focus. The
	/// first appearance hooks shell and window events, restores the saved paragraph and sentence,
	/// tells sync about the local position, applies settings, registers media controls, prepares
	/// audio and presents the restored position. Remote sync and annotation loading then run
	/// without being awaited.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		pageVisible = true;
		RefreshReaderVisibility();
		UpdateAssistiveMode();
		if (screenReaderLease is null)
			screenReaderLease = Ui.ObserveScreenReader(UpdateAssistiveMode);
		if (initialized)
		{
			ApplySettings();
			if (modalReturnFocus == text)
				text.FocusNavigationAnchor();
			else
				Ui.Focus(modalReturnFocus ?? play);
			modalReturnFocus = null;
			return;
		}
		initialized = true;
		navigationShell = Shell.Current;
		if (navigationShell is not null)
			navigationShell.Navigated += OnNavigated;
		ownerWindow = Window;
		if (ownerWindow is not null)
		{
			ownerWindow.Destroying += OnWindowDestroying;
			ownerWindow.Activated += OnWindowActivated;
			ownerWindow.Deactivated += OnWindowDeactivated;
			ownerWindow.Stopped += OnWindowDeactivated;
			windowActive = ownerWindow.IsActivated;
			RefreshReaderVisibility();
		}
		AttachWindowsReaderScrollMonitor();
		var savedParagraph = SavedReadingParagraph();
		var restored = reading.Restore(savedParagraph);
		if (paragraphs.Count > 0)
			reading.RestoreSentence(
				paragraphs[reading.ParagraphIndex].Text,
				ReaderSettings.ReadingSentence(book.Id, reading.ParagraphIndex));
		PlaybackLog.WriteDeferred(
			"position.local.restored", reading.Token.SessionId,
			reading.ParagraphIndex,
			null,
			$"book={book.Id};syncBook={syncBookId};savedParagraph={savedParagraph};" +
			$"savedSentence={ReaderSettings.ReadingSentence(book.Id, savedParagraph)?.ToString() ?? "none"};" +
			$"appliedSentence={reading.SentenceIndex?.ToString() ?? "none"}");
		// A saved paragraph of 0 with no saved sentence is treated as having no local position.
		positionSync.RestoreLocal(
			syncBookId,
			reading.ParagraphIndex,
			savedParagraph > 0 || reading.SentenceIndex.HasValue,
			reading.SentenceIndex);
		ApplySettings();
		Update(false);
		RegisterRemote();
		PrepareCurrent();
		reading.MarkDataSourceReady();
		PresentReadingTransition(restored);
		_ = SynchronizeRemoteAsync();
		_ = WarmAnnotationsAsync();
		Ui.Focus(modalReturnFocus ?? play);
		modalReturnFocus = null;
	}
	/// <summary>
	/// Playback is not stopped; only visibility and the screen reader lease change.
	/// RefreshReaderVisibility then drops pending highlights and marks presentation inactive.
	/// </summary>
	protected override void OnDisappearing()
	{
		pageVisible = false;
		RefreshReaderVisibility();
		screenReaderLease?.Dispose();
		screenReaderLease = null;
		base.OnDisappearing();
		PlaybackLog.Write("reader.disappearing", reading.Token.SessionId, reading.ParagraphIndex);
	}
	/// <summary>
	/// Closes the reader once navigation has removed this page from its stack.
	/// </summary>
	void OnNavigated(object? sender, ShellNavigatedEventArgs e)
	{
		if (!Navigation.NavigationStack.Contains(this))
			CloseReader();
	}

	void OnWindowDestroying(object? sender, EventArgs e) => CloseReader();

	void OnWindowActivated(object? sender, EventArgs e)
	{
		windowActive = true;
		RefreshReaderVisibility();
	}

	void OnWindowDeactivated(object? sender, EventArgs e)
	{
		windowActive = false;
		RefreshReaderVisibility();
	}

	/// <summary>
	/// Acts only when visibility actually changes. Each change bumps the generation, drops pending
	/// highlights and tells playback and the web view. For pocket voices the word highlight is
	/// cleared. On becoming visible, the current-paragraph state skipped while hidden is presented
	/// again, the controls refresh, and, if following, the view scrolls to the current sentence
	/// aligned at the top.
	/// </summary>
	void RefreshReaderVisibility()
	{
		var active = pageVisible && windowActive && !closed;
		if (readerVisible == active)
			return;
		readerVisible = active;
		readerVisibilityGeneration++;
		delayedHighlight.Invalidate();
		speech.SetPresentationActive(active);
		if (voice.StartsWith("pocket:", StringComparison.Ordinal))
		{
			text.Highlight(-1, 0, 0);
			if (active && paragraphs.Count > 0)
				paragraphs[reading.ParagraphIndex].Highlight(0, 0);
		}
		if (active)
		{
			foreach (var paragraph in paragraphs)
			{
				paragraph.PresentCurrent(
					reading.SelectedIndex == paragraph.PlaybackIndex,
					forceNotification: false,
					presentationSession: -1);
			}
			Update(false);
			UpdateAccessiblePosition();
			if (autoScroll.FollowsReading && paragraphs.Count > 0)
				text.ScrollToSentence(
					reading.ParagraphIndex,
					ReadingSentences.Offset(
						paragraphs[reading.ParagraphIndex].Text,
						reading.SentenceIndex),
					alignTop: true);
		}
		text.SetPresentationActive(active);
	}
	/// <summary>
	/// The closed flag makes repeated calls return early, although the screen reader lease is
	/// released on every call. The position is cleared before closed is set, then the web view and
	/// speech are disposed. The final flush is left in pendingPositionFlush for
	/// CloseBeforeDeletionAsync to await.
	/// </summary>
	internal void CloseReader()
	{
		screenReaderLease?.Dispose();
		screenReaderLease = null;
		if (closed) return;
		PlaybackLog.Write(
			"reader.closed", reading.Token.SessionId,
			reading.ParagraphIndex);
		if (navigationShell is not null)
			navigationShell.Navigated -= OnNavigated;
		if (ownerWindow is not null)
		{
			ownerWindow.Destroying -= OnWindowDestroying;
			ownerWindow.Activated -= OnWindowActivated;
			ownerWindow.Deactivated -= OnWindowDeactivated;
			ownerWindow.Stopped -= OnWindowDeactivated;
		}
		DetachWindowsReaderScrollMonitor();
		UnregisterPortableRemote();
		CancelPendingSingleTap();
		InvalidateReadingSamples();
		PresentReadingTransition(reading.Clear(
			ReaderPositionCause.Closed,
			clearProgress: true));
		annotationsPanel?.Dispose();
		annotationsPanel = null;
		activeSearchPanel?.Disappear();
		activeSearchPanel = null;
		RemoveToolPopover();
		closed = true;
		text.Dispose();
		activeSearchPage?.CancelSearch();
		activeSearchPage = null;
		CancelParagraphPause();
		speech.Dispose();
		positionSync.IsReaderActive = false;
		_ = FlushPositionAsync();
	}
	/// <summary>
	/// Waits for every position flush started so far, including the one CloseReader just began.
	/// </summary>
	internal async Task CloseBeforeDeletionAsync()
	{
		CloseReader();
		await pendingPositionFlush;
	}
	/// <summary>
	/// A token is current only while the reader is open and the reading position still has it as
	/// its current token.
	/// </summary>
	bool Valid(PlaybackToken token)
		=> !closed && reading.IsCurrent(token);

	void RecordLifecycle(string name) => MainThread.BeginInvokeOnMainThread(() =>
	{
		if (name is "will-resign-active" or "did-enter-background" or "did-become-active")
		{
			windowActive = name == "did-become-active";
			RefreshReaderVisibility();
		}
		PlaybackLog.Write(
			$"lifecycle.{name}", reading.Token.SessionId,
			reading.ParagraphIndex, state: PlaybackState());
		if (name == "did-enter-background")
		{
			ReleaseInactiveAudioSession();
		}
	});

	void ReleaseInactiveAudioSession()
	{
	}

	string PlaybackState()
		=> $"session={reading.Token.SessionId};state={speech.State};playing={speech.IsPlaying}";

	void UpdateAssistiveMode() => assistiveMode.Enabled = Ui.ScreenReaderEnabled;

	/// <summary>
	/// Opening the panel moves focus to its first child, the smaller-text button. Closing it
	/// returns focus to the font button.
	/// </summary>
	void ToggleFont()
	{
		fontPanel.IsVisible = !fontPanel.IsVisible;
		if (fontPanel.IsVisible &&
			fontPanel.Content is HorizontalStackLayout panel &&
			panel.Children.FirstOrDefault() is VisualElement button)
			Ui.Focus(button);
		else
			Ui.Focus(fontButton);
	}
	/// <summary>
	/// While active, Toggle, Speak, StartSpeech, PrepareCurrent and PrefetchNext return at once.
	/// Enabling it also stops current playback through PauseForVoice.
	/// </summary>
	internal async Task SetPerformanceTestingAsync(bool active)
	{
		performanceTesting = active;
		if (active)
		{
			CancelParagraphPause();
			await PauseForVoice();
		}
	}

	/// <summary>
	/// Checks in order: speak a text selection if one can start; pause when playing, or when
	/// selection playback is still preparing; resume when paused, starting afresh if Resume reports
	/// failure; otherwise start speaking. A successful resume reasserts the presented position and
	/// prefetches the next paragraph.
	/// </summary>
	void Toggle(string origin = "ui")
	{
		if (performanceTesting) return;
		PlaybackLog.Write("player.toggle.request", reading.Token.SessionId, reading.ParagraphIndex, state: "origin=" + origin + ";" + PlaybackState());
		if (TrySpeakSelection()) return;
		if (speech.IsPlaying || (selectionPlayback.IsActive &&
			speech.State == ReaderPlaybackState.Preparing))
		{
			Pause(origin);
			return;
		}
		if (speech.State == ReaderPlaybackState.Paused)
		{
			var resumed = speech.Resume();
			PlaybackLog.Write("player.toggle.resume", reading.Token.SessionId,
				reading.ParagraphIndex, state: $"origin={origin};resumed={resumed};{PlaybackState()}");
			if (!resumed)
			{
				PlaybackLog.Write("player.toggle.resume.restarted", reading.Token.SessionId, reading.ParagraphIndex, state: "origin=" + origin + ";" + PlaybackState());
				Speak();
			}
			else
			{
				autoScroll.PlayRequested();
				PresentReadingTransition(
					reading.ReassertPlaybackPresentation());
				PrefetchNext(voice);
			}
			Update(true);
		}
		else
		{
			Speak();
			PlaybackLog.Write("player.toggle.start", reading.Token.SessionId, reading.ParagraphIndex, state: "origin=" + origin + ";" + PlaybackState());
		}
	}
	/// <summary>
	/// Selection playback is stopped outright. A local voice that is speaking is stopped and its
	/// position cleared instead of paused. Other voices pause, and highlights are cleared only when
	/// the pause succeeds. Samples are dropped in every non-selection case, because the paragraph
	/// will not finish cleanly.
	/// </summary>
	void Pause(string origin = "ui")
	{
		if (selectionPlayback.IsActive)
		{
			selectionPlayback.Invalidate();
			speech.Stop();
			Update(false);
			ReleaseInactiveAudioSession();
			return;
		}
		InvalidateReadingSamples();
		if (ReaderPlaybackFactory.IsLocalVoice(activeVoice) && speech.IsSpeaking)
		{
			PresentReadingTransition(reading.Clear(
				ReaderPositionCause.Pause,
				clearProgress: true));
			speech.Stop();
			ClearWordHighlight();
		}
		else if (speech.Pause())
			ClearWordHighlight();
		PlaybackLog.Write("player.pause", reading.Token.SessionId, reading.ParagraphIndex, state: "origin=" + origin + ";" + PlaybackState());
		Update(true);
		ReleaseInactiveAudioSession();
	}
	/// <summary>
	/// Paragraph index -1 is the value this page passes to the web view when no paragraph is
	/// highlighted.
	/// </summary>
	void ClearWordHighlight()
	{
		delayedHighlight.Invalidate();
		foreach (var paragraph in paragraphs)
			paragraph.Highlight(0, 0);
		text.Highlight(-1, 0, 0);
	}
	/// <summary>
	/// Passed to the voice page. It stops speech and clears the position before unloading the local
	/// voice engine, and the unload is awaited before the controls refresh.
	/// </summary>
	async Task PauseForVoice()
	{
		InvalidateReadingSamples();
		PresentReadingTransition(reading.Clear(
			ReaderPositionCause.VoiceChange,
			clearProgress: true));
		speech.Stop();
		ClearWordHighlight();
		await speech.UnloadPiperAsync();
		Update();
	}

	/// <summary>
	/// Does nothing when the mode is unchanged. Entering selection mode suspends automatic
	/// scrolling so that the text stays still while the user selects.
	/// </summary>
	void SetTextSelection(bool enabled)
	{
		if (closed || selectingText == enabled)
			return;
		CancelPendingSingleTap();
		selectingText = enabled;
		text.SetSelection(enabled);
		if (enabled)
			SuspendAutomaticScroll("text-selection-mode");
		PresentTextSelection();
		PlaybackLog.WriteDeferred(
			"reader.text-selection.mode", 0,
			-1, state: $"enabled={enabled}");
	}

	void PresentTextSelection()
	{
		if (textSelectionButton is null)
			return;
		textSelectionButton.SetAppThemeColor(
			BackgroundColorProperty,
			selectingText ? Color.FromArgb("#E5E5EA") : Colors.Transparent,
			selectingText ? Color.FromArgb("#3A3A3C") : Colors.Transparent);
		textSelectionButton.BorderWidth = selectingText ? 1 : 0;
		textSelectionButton.SetAppThemeColor(
			ImageButton.BorderColorProperty,
			Color.FromArgb("#6E6E73"),
			Color.FromArgb("#8E8E93"));
		var state = selectingText ? UiText.Selected : UiText.NotSelected;
		var accessibilityName = UiText.TextSelection + ". " + state;
		SemanticProperties.SetDescription(textSelectionButton, accessibilityName);
		SemanticProperties.SetHint(
			textSelectionButton,
			selectingText ? UiText.SelectTextHint : null);
		ToolTipProperties.SetText(textSelectionButton, accessibilityName);
		Ui.SetSelected(textSelectionButton, selectingText);
	}

	BookTextAnchor? SelectedTextAnchor() => text.SelectedAnchor;

	/// <summary>
	/// Returns false, leaving the caller to handle the toggle, when the reader is closed or
	/// CanStart rejects the layout, mode, selection or state. Otherwise the reading position is
	/// cleared and selection playback starts with the current voice, rate, language and pause.
	/// </summary>
	bool TrySpeakSelection()
	{
		var anchor = SelectedTextAnchor();
		if (closed ||
			!ReaderSelectionPlayback.CanStart(layout, selectingText, anchor, speech.State))
			return false;
		CancelPendingSingleTap();
		InvalidateReadingSamples();
		CancelParagraphPause();
		positionSync.IsReaderActive = true;
		reading.Clear(ReaderPositionCause.Pause, clearProgress: true);
		reading.CancelPendingScroll();
		activeVoice = voice;
		selectionPlayback.Start(
			anchor!,
			index => paragraphs[index].Text,
			ReaderSettings.Language(book),
			(float)rate,
			voice,
			ReaderSettings.ParagraphPause(voice));
		Update(false);
		return true;
	}

	/// <summary>
	/// Builds a zero-length anchor at the start of the current sentence, used by the annotations
	/// panel for new bookmarks and notes. It returns null for a book with no paragraphs.
	/// </summary>
	BookTextAnchor? CurrentTextAnchor()
	{
		if (paragraphs.Count == 0)
			return null;
		var offset = ReadingSentences.Offset(
			paragraphs[reading.ParagraphIndex].Text,
			reading.SentenceIndex);
		return new BookTextAnchor(
			syncBookId,
			reading.ParagraphIndex,
			offset,
			0,
			string.Empty);
	}

	/// <summary>
	/// Loads annotations in the background with a 30 second limit. Failures are only logged, and
	/// the panel loads again when it opens.
	/// </summary>
	async Task WarmAnnotationsAsync()
	{
		try
		{
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
			await annotations.RefreshAsync(timeout.Token);
		}
		catch (Exception ex)
		{
			PlaybackLog.WriteDeferred(
				"book.annotations.load.deferred", 0,
				-1, ex.GetType().FullName, ExceptionDiagnostic.Describe(ex));
		}
	}
	/// <summary>
	/// Does nothing when the same kind is already open or any modal is showing; a panel of the
	/// other kind is closed first. Wide top-layout windows get a popover; otherwise the panel is
	/// shown in a modal page. The error path tries to close what was opened and shows an alert over
	/// the modal if one is still there.
	/// </summary>
	async Task OpenAnnotationsAsync(BookAnnotationKind kind)
	{
		if (closed || paragraphs.Count == 0 ||
			(annotationsPanel?.Kind == kind) ||
			Navigation.ModalStack.Count > 0)
			return;
		await annotationsOpening.RunAsync(async () =>
		{
			if (annotationsPanel is not null)
				await CloseAnnotationsAsync();
			CloseSearchPanel(restoreFocus: false);
			CancelPendingSingleTap();
			var selected = SelectedTextAnchor();
			modalReturnFocus = kind == BookAnnotationKind.Bookmark
				? bookmarksButton ?? play
				: notesButton ?? play;
			var panel = new BookAnnotationsPanel(
				this,
				annotations,
				kind,
				CurrentTextAnchor,
				selected,
				NavigateAnnotationAsync,
				CloseAnnotationsAsync);
			annotationsPanel = panel;
			// On wide windows the panel opens as an in-page popover so the
			// toggle buttons stay reachable.
			if (layout.ControlsPlacement ==
					ReaderControlsPlacement.Top &&
				Width >= 700)
			{
				ShowToolPopover(panel);
				await panel.LoadAsync();
				return;
			}
			var page = new ContentPage
			{
				Title = kind == BookAnnotationKind.Bookmark
					? UiText.Bookmarks
					: UiText.Notes,
				Content = panel,
				SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.All)
			};
			panel.SetDialogOwner(page);
			var navigation = new NavigationPage(page);
			annotationsNavigation = navigation;
			// Dispatched so that the modal stack has been updated by the time of the check. The
			// panel is disposed only if it is still the current one and its modal is gone, so a
			// newer panel is left alone.
			page.Disappearing += (_, _) => Dispatcher.Dispatch(() =>
			{
				if (annotationsPanel == panel && !Navigation.ModalStack.Contains(navigation))
				{
					panel.Dispose();
					annotationsPanel = null;
					annotationsNavigation = null;
				}
			});
			await Navigation.PushModalAsync(navigation);
			await panel.LoadAsync();
		}, async error =>
		{
			try { await CloseAnnotationsAsync(); }
			catch (Exception closeError)
			{
				PlaybackLog.WriteDeferred("book.annotations.close.failed", 0, -1, closeError.GetType().FullName, ExceptionDiagnostic.Describe(closeError));
			}
			PlaybackLog.WriteDeferred("book.annotations.open.failed", 0,
				-1, error.GetType().FullName, ExceptionDiagnostic.Describe(error));
			if (!closed)
				await ErrorAlert.DisplayErrorAsync(annotationsNavigation?.CurrentPage ?? this,
					UiText.BookAnnotations, UiText.AnnotationFailed, UiText.OK, null);
		});
	}
	/// <summary>
	/// For search, a transparent layer at Z-index 9 sits under the popover at 10 and above the
	/// text, and is kept out of the accessibility tree. The popover's width is then fitted to the
	/// surface.
	/// </summary>
	void ShowToolPopover(View panel)
	{
		if (panel is BookSearchPanel searchPanel)
		{
			// A transparent area behind the popover closes the search
			// on a tap outside the panel.
			var dismiss = new BoxView
			{
				Color = Colors.Transparent,
				ZIndex = 9
			};
			AutomationProperties.SetIsInAccessibleTree(dismiss, false);
			var gesture = new TapGestureRecognizer();
			gesture.Tapped += (_, _) => searchPanel.RequestClose();
			dismiss.GestureRecognizers.Add(gesture);
			searchDismissArea = dismiss;
			readerToolSurface.Add(dismiss);
		}
		var popover = new Border
		{
			Content = panel,
			Padding = 0,
			Margin = 8,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Fill,
			WidthRequest = 280,
			ZIndex = 10,
			StrokeThickness = 1,
			Stroke = new SolidColorBrush(Colors.Gray)
		};
		popover.SetAppThemeColor(
			BackgroundColorProperty,
			Colors.White,
			Color.FromArgb("#1c1c1e"));
		readerToolPopover = popover;
		readerToolSurface.Add(popover);
		ResizeToolPopover();
	}

	/// <summary>
	/// Width is 40% of the page clamped to 280–420, but no more than the surface width minus the
	/// 8-point margins on each side. A page 1000 wide gives 400; a surface 300 wide caps it at 284.
	/// Surfaces 16 or narrower are skipped.
	/// </summary>
	void ResizeToolPopover()
	{
		if (readerToolPopover is null || readerToolSurface.Width <= 16)
			return;
		readerToolPopover.WidthRequest = Math.Min(
			Math.Clamp(Width * 0.4, 280, 420),
			readerToolSurface.Width - 16);
	}

	/// <summary>
	/// When a panel is given, the popover is removed only if it hosts that panel, so closing a
	/// stale panel leaves a newer one in place. Content is cleared so the panel is detached from
	/// the border.
	/// </summary>
	void RemoveToolPopover(View? panel = null)
	{
		if (readerToolPopover is not { } popover ||
			panel is not null && popover.Content != panel)
			return;
		readerToolSurface.Remove(popover);
		if (searchDismissArea is not null)
			readerToolSurface.Remove(searchDismissArea);
		searchDismissArea = null;
		popover.Content = null;
		readerToolPopover = null;
	}

	/// <summary>
	/// Pops the modal only if it is still on the stack. The fields are cleared before the panel is
	/// disposed and focus returns to the matching toolbar button.
	/// </summary>
	async Task CloseAnnotationsAsync()
	{
		if (annotationsPanel is not { } panel)
			return;
		var returnFocus = panel.Kind == BookAnnotationKind.Bookmark
			? bookmarksButton ?? play
			: notesButton ?? play;
		if (annotationsNavigation is not null &&
			Navigation.ModalStack.Contains(annotationsNavigation))
			await Navigation.PopModalAsync();
		annotationsNavigation = null;
		annotationsPanel = null;
		RemoveToolPopover(panel);
		panel.Dispose();
		Ui.Focus(returnFocus);
	}

	/// <summary>
	/// The anchor is resolved against the book off the main thread. The reader may close during
	/// either await, so closed is checked after each one. The move uses MoveToSearchResult without
	/// starting playback, then stops speech, presents the new position and prepares audio for it.
	/// </summary>
	async Task NavigateAnnotationAsync(BookTextAnchor anchor)
	{
		var started = System.Diagnostics.Stopwatch.StartNew();
		PlaybackLog.WriteDeferred("book.annotations.navigate.begin", reading.Token.SessionId, anchor.Paragraph, null, $"offset={anchor.Offset};readerClosed={closed}");
		var resolved = await Task.Run(() =>
			BookImportRevision.ResolveAnchor(book, anchor));
		PlaybackLog.WriteDeferred("book.annotations.navigate.resolved", reading.Token.SessionId, anchor.Paragraph, null, $"found={resolved is not null};readerClosed={closed};elapsedMs={started.ElapsedMilliseconds}");
		if (closed)
			return;
		if (resolved is null)
		{
			await ErrorAlert.DisplayErrorAsync(
				annotationsNavigation?.CurrentPage ?? this,
				UiText.BookAnnotations,
				UiText.AnnotationLocationUnavailable,
				UiText.OK);
			return;
		}
		anchor = resolved;
		await CloseAnnotationsAsync();
		if (closed)
			return;
		text.ClearSelection();
		CancelPendingSingleTap();
		InvalidateReadingSamples();
		CancelParagraphPause();
		autoScroll.PlayRequested();
		positionSync.IsReaderActive = true;
		var transition = reading.MoveToSearchResult(
			anchor.Paragraph,
			paragraphs[anchor.Paragraph].Text,
			anchor.Offset,
			startPlayback: false);
		speech.Stop();
		ClearWordHighlight();
		PresentReadingTransition(transition);
		Update();
		PrepareCurrent();
		text.FocusNavigationAnchor();
		PlaybackLog.WriteDeferred(
			"book.annotations.navigate.requested", transition.Token.SessionId,
			anchor.Paragraph, null,
			$"offset={anchor.Offset};sentence={reading.SentenceIndex};follow={autoScroll.FollowsReading};elapsedMs={started.ElapsedMilliseconds}");
	}

	/// <summary>
	/// Closes only the popover form of search; the modal search page is popped by the caller.
	/// </summary>
	void CloseSearchPanel(bool restoreFocus = true)
	{
		if (activeSearchPanel is not { } panel)
			return;
		panel.Disappear();
		activeSearchPanel = null;
		RemoveToolPopover(panel);
		if (restoreFocus)
			text.FocusNavigationAnchor();
	}

	/// <summary>
	/// searchState is shared across opens, so earlier matches and the scroll position persist
	/// between searches. Wide top-layout windows get a popover; otherwise a modal page clears
	/// activeSearchPage when it goes away. A failed push clears the field and rethrows into the
	/// error handler.
	/// </summary>
	async Task OpenBookSearchAsync()
	{
		if (closed || paragraphs.Count == 0 ||
			activeSearchPanel is not null ||
			Navigation.ModalStack.Count > 0)
			return;
		await searchOpening.RunAsync(async () =>
		{
			CancelPendingSingleTap();
			if (annotationsPanel is not null)
				await CloseAnnotationsAsync();
			var paragraphTexts = paragraphs.Select(paragraph => paragraph.Text).ToArray();
			PlaybackLog.Write(
				"book.search.open", 0,
				-1,
				null,
				$"count={searchState.Matches?.Count ?? 0};" +
				$"first={searchState.FirstVisibleIndex}");
			if (layout.ControlsPlacement == ReaderControlsPlacement.Top &&
				Width >= 700)
			{
				var panel = new BookSearchPanel(
					this,
					searchState,
					paragraphTexts,
					NavigateSearchAsync,
					() =>
					{
						CloseSearchPanel();
						return Task.CompletedTask;
					});
				activeSearchPanel = panel;
				ShowToolPopover(panel);
				panel.Appear();
				return;
			}
			var page = new BookSearchPage(
				searchState,
				paragraphTexts,
				NavigateSearchAsync,
				() => activeSearchPage = null);
			activeSearchPage = page;
			modalReturnFocus = text;
			try
			{
				await Navigation.PushModalAsync(new NavigationPage(page));
			}
			catch (Exception ex)
			{
				PlaybackLog.WriteException("ReaderPage.cleanup.failed", ex, 0, -1, null, "OpenBookSearchAsync");
				activeSearchPage = null;
				throw;
			}
			return;
		}, error =>
		{
			CloseSearchPanel();
			PlaybackLog.WriteException(
				"book.search.open.failed", error, 0,
				-1, null,
				nameof(OpenBookSearchAsync));
			return closed ? Task.CompletedTask :
				ErrorAlert.DisplayErrorAsync(
					this,
					UiText.SearchBook, UiText.SearchBookFailed,
					UiText.OK);
		});
	}

	/// <summary>
	/// Closes whichever search form is showing, then moves to the match. The same steps as
	/// annotation navigation follow, except that startPlayback may begin speech at the match at
	/// once.
	/// </summary>
	async Task NavigateSearchAsync(BookSearchMatch match, bool startPlayback)
	{
		if (closed)
			return;
		modalReturnFocus = text;
		if (activeSearchPanel is not null)
			CloseSearchPanel(restoreFocus: false);
		else
			await Navigation.PopModalAsync();
		if (closed)
			return;
		CancelPendingSingleTap();
		InvalidateReadingSamples();
		CancelParagraphPause();
		positionSync.IsReaderActive = true;
		autoScroll.PlayRequested();
		var transition = reading.MoveToSearchResult(
			match.ParagraphIndex,
			paragraphs[match.ParagraphIndex].Text,
			match.Offset,
			startPlayback);
		speech.Stop();
		ClearWordHighlight();
		PresentReadingTransition(transition);
		Update();
		if (transition.StartPlayback)
			StartSpeech(transition.Token);
		else
			PrepareCurrent();
		text.FocusNavigationAnchor();
	}

	/// <summary>
	/// Returns if a chapter index is already showing in a modal. The selection callback resolves
	/// the entry again and moves only while the reader is open.
	/// </summary>
	async Task OpenChapterIndexAsync()
	{
		if (closed || tableOfContents.Count == 0)
			return;
		if (Navigation.ModalStack.OfType<NavigationPage>()
			.Any(page => page.CurrentPage is ChapterIndexPage))
			return;
		await chapterOpening.RunAsync(async () =>
		{
			PlaybackLog.Write(
				"chapters.construct.begin", reading.Token.SessionId,
				reading.ParagraphIndex,
				state: $"count={tableOfContents.Count}");
			var page = new ChapterIndexPage(tableOfContents, entry =>
			{
				if (!closed &&
					book.FirstParagraphFor(entry)
						is { } target)
					MoveTo(target);
				return Task.CompletedTask;
			});
			var navigation = new NavigationPage(page);
			PlaybackLog.Write(
				"chapters.present.begin", reading.Token.SessionId,
				reading.ParagraphIndex);
			await Navigation.PushModalAsync(navigation);
			PlaybackLog.Write(
				"chapters.present.complete", reading.Token.SessionId,
				reading.ParagraphIndex);
		}, async error =>
		{
			PlaybackLog.WriteException(
				"chapters.open.failed", error, reading.Token.SessionId,
				reading.ParagraphIndex,
				null,
				nameof(OpenChapterIndexAsync));
			if (!closed)
				await ErrorAlert.DisplayErrorAsync(
					this,
					UiText.ChapterIndex,
					error.Message,
					UiText.OK, error);
		});
	}
	/// <summary>
	/// Playback continues after the move when requested or when ReaderNavigationPolicy says the
	/// current state should continue. Samples and any paragraph pause are dropped before speech
	/// stops. Speech restarts at the new token; otherwise audio is prepared for the new paragraph.
	/// </summary>
	void MoveTo(int index, bool startReading = false)
	{
		var continuePlayback = ReaderNavigationPolicy.ContinuesPlayback(
			speech.State);
		var transition = reading.MoveTo(
			index,
			ReaderPositionCause.Navigation,
			startReading || continuePlayback);
		InvalidateReadingSamples();
		CancelParagraphPause();
		speech.Stop();
		PresentReadingTransition(transition);
		Update();
		if (transition.StartPlayback)
			StartSpeech(transition.Token);
		else
			PrepareCurrent();
	}
	/// <summary>
	/// explicitPlay is false when settings restart playback, so auto-follow scrolling is re-enabled
	/// only by a user's play request.
	/// </summary>
	void Speak(bool explicitPlay = true)
	{
		if (performanceTesting) return;
		if (closed || paragraphs.Count == 0)
			return;
		if (explicitPlay)
		{
			autoScroll.PlayRequested();
		}
		var transition = reading.StartPlayback();
		PresentReadingTransition(transition);
		StartSpeech(transition.Token);
	}
	/// <summary>
	/// Records the voice actually used, sets the position to follow PCM text for pocket voices, and
	/// starts or invalidates the local progress tracker. It then speaks from the current sentence's
	/// offset. The sample counts words only in the remaining text; for example, starting at offset
	/// 120 of a 300-character paragraph speaks and counts characters 120 to 299.
	/// </summary>
	void StartSpeech(PlaybackToken token)
	{
		if (performanceTesting) return;
		selectionPlayback.Invalidate();
		ClearWordHighlight();
		var selected = voice;
		activeVoice = selected;
		reading.SetPcmTextProgress(
			selected.StartsWith("pocket:", StringComparison.Ordinal));
		if (ReaderPlaybackFactory.IsLocalVoice(selected))
			piperPlaybackProgress.Begin(token, paragraphs.Count);
		else
			piperPlaybackProgress.Invalidate();
		var paragraphText = paragraphs[reading.ParagraphIndex].Text;
		resumedToken = token;
		resumedTextOffset = ReadingSentences.Offset(paragraphText, reading.SentenceIndex);
		RegisterReadingSample(token, paragraphText[resumedTextOffset..]);
		speech.Speak(
			paragraphText[resumedTextOffset..],
			token,
			ReaderSettings.Language(book),
			(float)rate,
			selected);
		Update(false);
	}
	/// <summary>
	/// Preloads audio for the current paragraph, for local voices only and only while nothing is
	/// being spoken.
	/// </summary>
	void PrepareCurrent()
	{
		if (performanceTesting) return;
		if (closed || speech.IsSpeaking || paragraphs.Count == 0 || !ReaderPlaybackFactory.IsLocalVoice(voice))
			return;
		var token = reading.Prepare();
		activeVoice = voice;
		speech.PreparePiper(paragraphs[token.ParagraphIndex].Text, token, (float)rate, activeVoice);
	}
	/// <summary>
	/// Called after a resume so the following paragraph is ready, for local voices only and only
	/// when a next paragraph exists.
	/// </summary>
	void PrefetchNext(string selected)
	{
		if (performanceTesting) return;
		if (ReaderPlaybackFactory.IsLocalVoice(selected)
			&& reading.TryNext(reading.Token, out var next))
			speech.Prefetch(paragraphs[next.ParagraphIndex].Text, next, (float)rate, selected);
	}
	/// <summary>
	/// The per-voice pause is dropped when either the next paragraph or the one before it is a
	/// scene separator. A pause of zero or less starts speech at once; otherwise a cancellable
	/// delay replaces any pending one.
	/// </summary>
	void BeginNextParagraph(PlaybackToken next)
	{
		var pause = ReaderSettings.ParagraphPause(activeVoice);
		if (SpeechText.IsSceneSeparator(paragraphs[next.ParagraphIndex].Text) ||
			next.ParagraphIndex > 0 && SpeechText.IsSceneSeparator(paragraphs[next.ParagraphIndex - 1].Text))
			pause = 0;
		if (pause <= 0)
		{
			StartSpeech(next);
			return;
		}
		CancelParagraphPause();
		var cancellation = new CancellationTokenSource();
		paragraphPause = cancellation;
		PlaybackLog.Write(
			"reader.paragraph-pause.begin", next.SessionId,
			next.ParagraphIndex,
			null,
			$"seconds={pause:0.0}");
		_ = ContinueAfterParagraphPauseAsync(next, pause, cancellation.Token);
	}

	/// <summary>
	/// After the delay, it returns to the main thread and checks again, because the pause may have
	/// been cancelled or the position moved while it waited.
	/// </summary>
	async Task ContinueAfterParagraphPauseAsync(
		PlaybackToken next,
		double seconds,
		CancellationToken cancellation)
	{
		try
		{
			await Task.Delay(TimeSpan.FromSeconds(seconds), cancellation);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (cancellation.IsCancellationRequested || !Valid(next))
				return;
			PlaybackLog.Write(
				"reader.paragraph-pause.end", next.SessionId,
				next.ParagraphIndex);
			paragraphPause?.Dispose();
			paragraphPause = null;
			StartSpeech(next);
		});
	}

	void CancelParagraphPause()
	{
		var pause = Interlocked.Exchange(ref paragraphPause, null);
		if (pause is null)
			return;
		pause.Cancel();
		pause.Dispose();
	}

	/// <summary>
	/// ManualScroll reports whether following was actually turned off. Only then is a reserved
	/// scroll cancelled and the suspension logged, so repeated gestures log once.
	/// </summary>
	void SuspendAutomaticScroll(string reason)
	{
		if (!autoScroll.ManualScroll())
			return;
		reading.CancelPendingScroll();
		PlaybackLog.Write(
			"reader.auto-scroll.suspended", reading.Token.SessionId,
			reading.ParagraphIndex, null, "reason=" + reason);
	}

	/// <summary>
	/// Hooks native touch and wheel input on the web view's platform view to detect manual
	/// scrolling. When no monitor can be attached, only the platform view type is logged.
	/// </summary>
	void AttachWindowsReaderScrollMonitor()
	{
		DetachWindowsReaderScrollMonitor();
		windowsReaderScrollMonitor = WindowsReaderManualScrollMonitor.Attach(
			text.Handler?.PlatformView,
			() => SuspendAutomaticScroll("native-direct-manipulation"),
			() => SuspendAutomaticScroll("native-wheel"));
		if (windowsReaderScrollMonitor is null)
			PlaybackLog.Write(
				"reader.auto-scroll.monitor.unavailable", reading.Token.SessionId,
				reading.ParagraphIndex, null,
				"platformView=" + (text.Handler?.PlatformView?.GetType().FullName ?? "none") + ";platform=windows");
		else
			PlaybackLog.Write(
				"reader.auto-scroll.monitor.attached", reading.Token.SessionId,
				reading.ParagraphIndex, null,
				"platform=windows;signal=direct-manipulation,wheel");
	}

	void DetachWindowsReaderScrollMonitor()
	{
		windowsReaderScrollMonitor?.Dispose();
		windowsReaderScrollMonitor = null;
	}

	/// <summary>
	/// Replaces any pending tap with a new one that commits after 250 ms unless a double tap or
	/// selection cancels it.
	/// </summary>
	void ScheduleSingleTap(int paragraphIndex)
	{
		CancelPendingSingleTap();
		var cancellation = new CancellationTokenSource();
		pendingSingleTap = cancellation;
		_ = CommitSingleTapAsync(paragraphIndex, cancellation);
	}

	async Task CommitSingleTapAsync(
		int paragraphIndex,
		CancellationTokenSource cancellation)
	{
		try
		{
			await Task.Delay(250, cancellation.Token);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		MainThread.BeginInvokeOnMainThread(() =>
		{
			// Drops the commit when the reader is closed, the tap was cancelled, or a newer tap
			// has replaced this one. If text is now selected, the tap is treated as part of the
			// selection and discarded.
			if (closed ||
				cancellation.IsCancellationRequested ||
				!ReferenceEquals(pendingSingleTap, cancellation))
				return;
			if (SelectedTextAnchor() is not null)
			{
				CancelPendingSingleTap();
				return;
			}
			pendingSingleTap = null;
			cancellation.Dispose();
			ApplyParagraphGesture(
				paragraphIndex,
				ReaderGestureIntent.SingleTap);
		});
	}

	void HandleDoubleTap(int paragraphIndex)
	{
		CancelPendingSingleTap();
		ApplyParagraphGesture(
			paragraphIndex,
			ReaderGestureIntent.DoubleTap);
	}

	void CancelPendingSingleTap()
	{
		var pending = Interlocked.Exchange(ref pendingSingleTap, null);
		if (pending is null)
			return;
		pending.Cancel();
		pending.Dispose();
	}

	/// <summary>
	/// TrySelectFromUser decides whether the gesture moves the position and whether playback
	/// starts. When it does, the same stop, present, then speak-or-prepare steps as MoveTo follow.
	/// </summary>
	void ApplyParagraphGesture(int paragraphIndex, ReaderGestureIntent intent)
	{
		if (!reading.TrySelectFromUser(
				paragraphIndex,
				intent,
				out var transition))
			return;
		PlaybackLog.Write(
			"reader.gesture", transition.Token.SessionId,
			transition.ParagraphIndex,
			null,
			$"intent={intent};version={transition.Version};start={transition.StartPlayback}");
		InvalidateReadingSamples();
		CancelParagraphPause();
		speech.Stop();
		PresentReadingTransition(transition);
		Update(false);
		if (transition.StartPlayback)
			StartSpeech(transition.Token);
		else
			PrepareCurrent();
	}
	/// <summary>
	/// The current paragraph and sentence are passed so the view can keep the reading position when
	/// the text reflows. The start timestamp is stored in fontLayoutStarted.
	/// </summary>
	void ApplyFont(double font)
	{
		if (ReaderFont == font) return;
		fontLayoutStarted = System.Diagnostics.Stopwatch.GetTimestamp();
		ReaderFont = font;
		text.SetFont(font, reading.ParagraphIndex, reading.SentenceIndex ?? 0);
	}
	/// <summary>
	/// Repeatedly clears unavailable saved voices until none remain, then loads voice and rate; a
	/// local voice is available only when its catalog assets exist. Selection playback takes the
	/// new settings first. A local voice whose rate changed while speaking restarts from the
	/// cleared position. Playback that was running with a changed voice or rate, or an explicit
	/// resume, restarts speech. Otherwise audio is prepared for the current paragraph.
	/// </summary>
	void ApplySettings(bool resumePlayback = false)
	{
		bool Available(string id)
			=> !ReaderPlaybackFactory.IsLocalVoice(id) ||
				VoiceCatalogStore.Current.Assets(
					ReaderPlaybackFactory.LocalVoiceId(id)) != null;
		var language = ReaderSettings.Language(book);
		var clearedUnavailableVoice = false;
		while (ReaderSettings.ClearUnavailableVoice(
			book.Id,
			language,
			Available))
			clearedUnavailableVoice = true;
		var selected = ReaderSettings.Voice(book.Id, language);
		if (clearedUnavailableVoice)
		{
			PlaybackLog.WriteDeferred(
				"voice.selection.unavailable.cleared", 0, -1, null,
				"trigger=reader-settings;fallback=language-default-or-system");
		}
		var selectedRate = ReaderSettings.VoiceRate(selected, book.Id, language);
		var wasPlaying = speech.IsPlaying;
		// Rates closer than 0.0001 count as equal, so float round-trips through settings do not
		// restart speech.
		var rateChanged = Math.Abs(rate - selectedRate) > 0.0001;
		var voiceChanged = voice != selected;
		rate = selectedRate;
		voice = selected;
		ApplyFont(ReaderSettings.Font(book.Id));
		if (selectionPlayback.TryApplySettings(
				ReaderSettings.Language(book),
				(float)rate,
				voice,
				ReaderSettings.ParagraphPause(voice)))
		{
			activeVoice = voice;
			Update(false);
			return;
		}
		if (resumePlayback && TrySpeakSelection())
			return;
		if (ReaderPlaybackFactory.IsLocalVoice(voice) && rateChanged &&
			speech.IsSpeaking)
		{
			InvalidateReadingSamples();
			CancelParagraphPause();
			PresentReadingTransition(reading.Clear(
				ReaderPositionCause.VoiceChange,
				clearProgress: true));
			speech.Stop();
			Speak(false);
			return;
		}
		if (resumePlayback ||
			(wasPlaying && (rateChanged || voiceChanged)))
		{
			InvalidateReadingSamples();
			CancelParagraphPause();
			Speak(explicitPlay: false);
			return;
		}
		if (!speech.IsSpeaking)
			PrepareCurrent();
	}
	/// <summary>
	/// Refreshes the play button and progress. When present is true, the paragraph and sentence are
	/// saved with the final argument set to true. With no paragraphs, only the button and progress
	/// are updated.
	/// </summary>
	void Update(bool present = true)
	{
		Ui.SetIcon(
			play,
			speech.IsPlaying ? "pause.fill" : "play.fill");
		SemanticProperties.SetDescription(
			play, speech.IsPlaying ? UiText.Pause : UiText.Read);
		if (paragraphs.Count == 0)
		{
			UpdateProgressPresentation();
			return;
		}
		if (present)
			ReaderSettings.SetReadingProgress(
				book.Id,
				reading.ParagraphIndex,
				reading.SentenceIndex,
				true);
		UpdateProgressPresentation();
		WindowsPlaybackHost.SetNowPlaying(book.Title, book.Author);
		UpdateRemoteCommandAvailability();
		PlaybackLog.Write(
			"nowplaying.publish", reading.Token.SessionId,
			reading.ParagraphIndex, null,
			"origin=reader.update;" + PlaybackState());
	}
	/// <summary>
	/// Reads the remote position with a 4 second limit. The result is ignored if the reader closed,
	/// cloud sync was disabled, or its generation changed meanwhile. A remote paragraph moves the
	/// reader with the Restore cause. A completed read marks the book merged, refreshes the summary
	/// and flushes.
	/// </summary>
	async Task SynchronizeRemoteAsync()
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
		try
		{
			positionSync.PreferFurthestInitialPosition = LibraryCloudService.NeedsInitialPosition(syncBookId);
			var cloudGeneration = LibraryCloudService.Generation;
			var remote = await positionSync.TryReadRemoteAsync(syncBookId, timeout.Token);
			PlaybackLog.WriteDeferred("position.cloud.restore.result", reading.Token.SessionId, reading.ParagraphIndex, null, $"book={book.Id};syncBook={syncBookId};localSentence={reading.SentenceIndex?.ToString() ?? "none"};remoteParagraph={remote?.ToString() ?? "none"};remoteSentence={positionSync.RemoteSentenceIndex?.ToString() ?? "none"};readCompleted={positionSync.RemoteReadCompleted};closed={closed};generationCurrent={cloudGeneration == LibraryCloudService.Generation};enabled={LibraryCloudService.Enabled}");
			if (closed || cloudGeneration != LibraryCloudService.Generation ||
				!LibraryCloudService.Enabled)
				return;
			if (positionSync.RemoteReadCompleted)
				LibraryCloudService.MarkPositionMerged(syncBookId);
			if (remote is int index)
			{
				var transition = reading.MoveTo(
					index,
					ReaderPositionCause.Restore);
				if (paragraphs.Count > 0)
					reading.RestoreSentence(
						paragraphs[reading.ParagraphIndex].Text,
						positionSync.RemoteSentenceIndex);
				PresentReadingTransition(transition);
				Update();
				PrepareCurrent();
			}
			if (positionSync.RemoteReadCompleted)
			{
				positionSync.RefreshProgressSummary(
					syncBookId,
					reading.ParagraphIndex,
					reading.SentenceIndex);
				await FlushPositionAsync();
			}
		}
		catch (OperationCanceledException) when (timeout.IsCancellationRequested)
		{
			PlaybackLog.Write("position.cloud.read.timeout", reading.Token.SessionId, reading.ParagraphIndex, null, "waitSeconds=4;fallback=local;downloadContinues=True");
		}
		catch (Exception ex)
		{
			PlaybackLog.WriteException("ReaderPage.caught", ex, 0, -1, null, nameof(SynchronizeRemoteAsync));
			PlaybackLog.Write("position.cloud.read.failed", reading.Token.SessionId, reading.ParagraphIndex, null, "type=" + ex.GetType().Name);
		}
		finally
		{
			// The reader stays marked active after sync unless it closed meanwhile.
			positionSync.IsReaderActive = !closed;
		}
	}

	/// <summary>
	/// Runs a new flush directly when none is pending, otherwise alongside the pending one, and
	/// stores the combined task so later callers wait for both.
	/// </summary>
	Task FlushPositionAsync()
		=> pendingPositionFlush = pendingPositionFlush.IsCompleted
			? FlushPositionCoreAsync()
			: Task.WhenAll(pendingPositionFlush, FlushPositionCoreAsync());

	/// <summary>
	/// Each flush has a 15 second limit. Failures are logged here instead of thrown, so awaiting
	/// pendingPositionFlush does not throw for a failed write.
	/// </summary>
	async Task FlushPositionCoreAsync()
	{
		try
		{
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
			await positionSync.FlushDirtyAsync(timeout.Token);
		}
		catch (Exception ex)
		{
			PlaybackLog.WriteException("ReaderPage.caught", ex, 0, -1, null, nameof(FlushPositionCoreAsync));
			PlaybackLog.Write("position.cloud.write.failed", reading.Token.SessionId, reading.ParagraphIndex, null, "type=" + ex.GetType().Name);
		}
	}

	/// <summary>
	/// Only playback progress and user navigation causes are reported to sync and flushed at once;
	/// restores, pauses and other clears are not reported.
	/// </summary>
	void ReportSemanticPosition(ReaderPositionTransition transition)
	{
		var semanticCause = transition.Cause is
			ReaderPositionCause.PcmConsumed or
			ReaderPositionCause.Navigation or
			ReaderPositionCause.AnchorNavigation or
			ReaderPositionCause.SearchResult or
			ReaderPositionCause.PcmText;
		if (!semanticCause)
			return;
		positionSync.ReportAction(
			syncBookId,
			transition.ParagraphIndex,
			reading.SentenceIndex);
		_ = FlushPositionAsync();
	}

	/// <summary>
	/// Runs only while a drag is in progress. Release turns the dragged value into a transition
	/// that keeps playing if speech was playing, followed by the same stop, present, then
	/// speak-or-prepare steps as MoveTo.
	/// </summary>
	void CommitProgressRelease()
	{
		if (closed || paragraphs.Count == 0 || !progressSeam.IsDragging)
			return;
		var wasPlaying = speech.IsPlaying;
		var transition = progressSeam.Release(reading, wasPlaying);
		InvalidateReadingSamples();
		CancelParagraphPause();
		speech.Stop();
		PresentReadingTransition(transition);
		Update();
		if (transition.StartPlayback)
			StartSpeech(transition.Token);
		else
			PrepareCurrent();
	}

	/// <summary>
	/// Clamps to [0, Count] so the offsets are always indexable. Words before the paragraph count
	/// as done, and words from it onward as remaining. Count - start - 1 paragraph pauses remain.
	/// With offsets [0,3,8,10] and index 1: completed 3, remaining 7, one pause.
	/// </summary>
	ReadingTimeEstimate EstimateReadingTime(int paragraphIndex)
	{
		var start = Math.Clamp(paragraphIndex, 0, paragraphs.Count);
		var completed = paragraphWordOffsets[start];
		var remaining = paragraphWordOffsets[^1] - completed;
		var voiceIdentity = string.IsNullOrEmpty(activeVoice) ? voice : activeVoice;
		return readingTime.Estimate(
			TimeProfileKey(),
			completed,
			remaining,
			Math.Max(0, paragraphs.Count - start - 1),
			TimeSpan.FromSeconds(ReaderSettings.ParagraphPause(voiceIdentity)));
	}

	/// <summary>
	/// The slider is moved only when the user is not dragging, and the ValueChanged handler is
	/// guarded while it is moved. Previews omit the sentence from the description because it
	/// belongs to the committed paragraph.
	/// </summary>
	void UpdateProgressPresentation(int? previewIndex = null)
	{
		var index = Math.Clamp(
			previewIndex ?? reading.ParagraphIndex,
			0,
			Math.Max(paragraphs.Count - 1, 0));
		if (!progressSeam.IsDragging)
		{
			progressSeam.Synchronize(index);
			projectingProgress = true;
			readingProgress.Value = index;
			projectingProgress = false;
		}
		var estimate = EstimateReadingTime(index);
		estimatedElapsed.Text = ReadingTimeBarText.Elapsed(
			estimate.Elapsed);
		estimatedRemaining.Text = ReadingTimeBarText.Remaining(
			estimate.Remaining);
		SemanticProperties.SetDescription(
			readingProgress,
			UiText.WithSentence(
				UiText.Format(
					UiText.ReadingProgress,
					index + 1,
					Math.Max(paragraphs.Count, 1),
					estimatedElapsed.Text,
					estimatedRemaining.Text),
				previewIndex.HasValue ? null : reading.SentenceIndex));
	}

	/// <summary>
	/// Reuses the time labels already shown rather than estimating again, and leaves the
	/// description alone during a drag.
	/// </summary>
	void UpdateAccessiblePosition()
	{
		if (progressSeam.IsDragging)
			return;
		SemanticProperties.SetDescription(
			readingProgress,
			UiText.WithSentence(
				UiText.Format(
					UiText.ReadingProgress,
					reading.ParagraphIndex + 1,
					Math.Max(paragraphs.Count, 1),
					estimatedElapsed.Text,
					estimatedRemaining.Text),
				reading.SentenceIndex));
	}

	/// <summary>
	/// A timestamp of 0 marks a sample whose playback has not started. RecordLifecycleSample skips
	/// such samples; RecordPcmSample does not need a timestamp because it uses the audio duration.
	/// </summary>
	void RegisterReadingSample(PlaybackToken token, string paragraph)
		=> readingSamples[token] = new ActiveReadingSample(
			TimeProfileKey(),
			ReadingWordCount.Count(paragraph),
			StartedTimestamp: 0);

	void StartReadingSample(PlaybackToken token)
	{
		if (readingSamples.TryGetValue(token, out var sample))
			readingSamples[token] = sample with { StartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp() };
	}

	void RecordLifecycleSample(PlaybackToken token)
	{
		if (!readingSamples.Remove(token, out var sample) || sample.StartedTimestamp == 0)
			return;
		readingTime.Record(
			sample.Profile,
			sample.Words,
			System.Diagnostics.Stopwatch.GetElapsedTime(sample.StartedTimestamp),
			true);
	}

	void RecordPcmSample(PlaybackToken token, TimeSpan audioDuration)
	{
		if (!readingSamples.Remove(token, out var sample))
			return;
		readingTime.Record(sample.Profile, sample.Words, audioDuration, valid: true);
	}

	void InvalidateReadingSamples()
	{
		selectionPlayback.Invalidate();
		readingSamples.Clear();
		piperPlaybackProgress.Invalidate();
	}

	/// <summary>
	/// Keys timing profiles by engine, voice and rate, preferring the voice in use over the
	/// selected one. A rate of 0 or less is keyed as 0.5.
	/// </summary>
	ReadingTimeProfileKey TimeProfileKey()
	{
		var identity = string.IsNullOrEmpty(activeVoice) ? voice : activeVoice;
		return ReadingTimeProfileKey.Create(
			ReaderPlaybackFactory.EngineId(identity),
			identity,
			rate <= 0 ? 0.5 : rate);
	}

	int SavedReadingParagraph()
		=> Preferences.Get($"reading-progress.{book.Id}", 0);

	/// <summary>
	/// After the web document is rebuilt, it scrolls to the position saved in preferences, clamped
	/// into range, not to the in-memory reading state.
	/// </summary>
	void RestoreSavedWebPosition()
	{
		if (closed || paragraphs.Count == 0)
			return;
		var paragraph = Math.Clamp(
			SavedReadingParagraph(),
			0,
			paragraphs.Count - 1);
		var sentence = ReaderSettings.ReadingSentence(book.Id, paragraph) ?? 0;
		PlaybackLog.Write(
			"reader.web.rebuild.restore",
			reading.Token.SessionId,
			paragraph,
			state: $"sentence={sentence}");
		text.ScrollToPosition(paragraph, sentence);
	}

	/// <summary>
	/// Marks layout ready only once the web view is ready and has a non-zero size, then scrolls to
	/// the reading position if auto-follow is on.
	/// </summary>
	void OnParagraphLayoutCompleted()
	{
		if (closed || !text.IsReady || text.Width <= 0 || text.Height <= 0)
			return;
		reading.MarkLayoutReady();
		if (autoScroll.FollowsReading)
			QueueReadingScroll();
	}

	/// <summary>
	/// Every transition clears or sets alignRestoredPositionAtTop and updates auto-scroll and sync.
	/// When visible, it marks the selected paragraph current. The initial highlight covers the
	/// saved sentence, or sentence 0 when none is valid. With no selection the view's selection and
	/// highlight are cleared. Progress is refreshed, then the view either scrolls or, when not
	/// following, only projects the selection.
	/// </summary>
	void PresentReadingTransition(ReaderPositionTransition transition)
	{
		alignRestoredPositionAtTop = transition.Cause == ReaderPositionCause.Restore;
		if (transition.Cause != ReaderPositionCause.None)
			positionSync.IsReaderActive = true;
		autoScroll.PositionPresented(transition);
		ReportSemanticPosition(transition);
		if (readerVisible)
		{
			foreach (var paragraph in paragraphs)
			{
				paragraph.PresentCurrent(
					transition.SelectedIndex == paragraph.PlaybackIndex,
					transition.SelectedIndex == paragraph.PlaybackIndex,
					transition.Token.SessionId);
			}
		}
		if (transition.SelectedIndex is int selectedIndex)
		{
			var paragraph = paragraphs[selectedIndex];
			var sentences = ReadingSentences.Split(paragraph.Text);
			var sentenceIndex = ReadingSentences.ValidIndex(
				paragraph.Text,
				reading.SentenceIndex) ?? 0;
			if (sentenceIndex < sentences.Count)
			{
				var highlight = ReaderWordHighlight.InitialRange(
					voice,
					sentences[sentenceIndex]);
				if (readerVisible)
					paragraph.Highlight(highlight.Location, highlight.Length);
				text.Highlight(selectedIndex, highlight.Location, highlight.Length);
			}
		}
		else
		{
			text.SelectedItem = null;
			text.Highlight(-1, 0, 0);
		}
		UpdateProgressPresentation();
		PlaybackLog.Write(
			"reader.position.transition",
			transition.Token.SessionId,
			transition.ParagraphIndex,
			null,
			$"book={book.Id};sentence={reading.SentenceIndex?.ToString() ?? "none"};" +
			$"cause={transition.Cause};version={transition.Version};" +
			$"selected={transition.SelectedIndex?.ToString() ?? "none"};" +
			$"scroll={transition.ScrollIndex?.ToString() ?? "none"};" +
			$"start={transition.StartPlayback}");
		if (autoScroll.FollowsReading)
		{
			QueueReadingScroll();
			return;
		}
		MainThread.BeginInvokeOnMainThread(ProjectNativeSelectionWithoutScroll);
	}
	/// <summary>
	/// Captures the token, paragraph and sentence, and in the dispatched action checks that none of
	/// them changed before scrolling, so a superseded sentence does not scroll. Active text
	/// selection suspends following instead.
	/// </summary>
	void QueueSentenceScroll()
	{
		if (closed || !readerVisible ||
			!autoScroll.FollowsReading || paragraphs.Count == 0)
			return;
		if (SelectedTextAnchor() is not null)
		{
			SuspendAutomaticScroll("text-selection");
			return;
		}
		var index = reading.ParagraphIndex;
		var sentenceIndex = reading.SentenceIndex ?? 0;
		var token = reading.Token;
		// Repeated requests for the same sentence are coalesced into one
		// scroll.
		sentenceScrollQueue.Request(
			action => Dispatcher.Dispatch(action),
			() =>
			{
				if (closed || !readerVisible ||
					!autoScroll.FollowsReading ||
					reading.Token != token ||
					reading.ParagraphIndex != index ||
					(reading.SentenceIndex ?? 0) != sentenceIndex)
					return;
				var sentences = ReadingSentences.Split(paragraphs[index].Text);
				if (sentenceIndex < sentences.Count)
					text.ScrollToSentence(
						index,
						sentences[sentenceIndex].Start,
						speech.IsSpeaking,
						alignRestoredPositionAtTop);
			});
	}
	/// <summary>
	/// Reserves a scroll with the reading position; when the reservation is refused, no scroll is
	/// queued.
	/// </summary>
	void QueueReadingScroll()
	{
		if (!readerVisible || !autoScroll.FollowsReading)
			return;
		if (!reading.TryReserveScroll(out var request))
			return;
		MainThread.BeginInvokeOnMainThread(() => PresentReadingScroll(request));
	}

	/// <summary>
	/// The reservation must still be accepted when the action runs. After scrolling, the native
	/// list selection is projected in a later main-thread pass, which also queues the sentence
	/// scroll.
	/// </summary>
	void PresentReadingScroll(ReaderPositionScrollRequest request)
	{
		if (closed || !readerVisible || !reading.TryPresentScroll(request))
		{
			PlaybackLog.Write(
				"PCM-UI-DIAG.scroll.discarded",
				reading.Token.SessionId,
				request.ParagraphIndex,
				null,
				$"version={request.Version}");
			return;
		}
		text.ScrollToPosition(
			request.ParagraphIndex,
			reading.SentenceIndex ?? 0,
			alignRestoredPositionAtTop);
		PlaybackLog.Write(
			"PCM-UI-DIAG.scroll.presented",
			reading.Token.SessionId,
			request.ParagraphIndex,
			null,
			$"version={request.Version}");
		MainThread.BeginInvokeOnMainThread(
			() => ProjectNativeSelectionAfterScroll(request));
	}

	void ProjectNativeSelectionAfterScroll(ReaderPositionScrollRequest request)
	{
		if (closed)
			return;
		if (reading.TryProjectNativeSelectionAfterScroll(
			request,
			out var selectedIndex))
		{
			text.SelectedItem = paragraphs[selectedIndex];
			PlaybackLog.Write(
				"PCM-UI-DIAG.selection.control.assigned",
				reading.Token.SessionId,
				selectedIndex,
				null,
				$"version={request.Version};row={selectedIndex}");
		}
		QueueSentenceScroll();
	}

	/// <summary>
	/// Used when auto-follow is off: it assigns the native selection without scrolling, if the
	/// reading position allows it.
	/// </summary>
	void ProjectNativeSelectionWithoutScroll()
	{
		if (closed || autoScroll.FollowsReading)
			return;
		if (!reading.TryProjectNativeSelectionWithoutScroll(out var selectedIndex))
			return;
		text.SelectedItem = paragraphs[selectedIndex];
		PlaybackLog.Write(
			"PCM-UI-DIAG.selection.control.assigned",
			reading.Token.SessionId,
			selectedIndex,
			null,
			"origin=manual-scroll;scroll=suppressed");
	}

	int? NativeSelectedIndex() => text.SelectedItem?.PlaybackIndex;

	void ReassertNativeSelection(int paragraphIndex)
	{
		if (closed || reading.SelectedIndex != paragraphIndex ||
			text.SelectedItem is not null)
			return;
		text.SelectedItem = paragraphs[paragraphIndex];
		PlaybackLog.Write(
			"PCM-UI-DIAG.selection.reassert.presented",
			reading.Token.SessionId,
			paragraphIndex,
			null,
			"reason=native-selection-cleared");
	}

	void UpdateRemoteCommandAvailability()
	{
	}
	/// <summary>
	/// Requires the page to be attached to a window with a platform handler, since the native
	/// window handle is taken from it. It attaches speech to the system media controls and
	/// subscribes the four remote commands.
	/// </summary>
	void RegisterRemote()
	{
		portableMediaLease = WindowsPlaybackHost.Attach(
			speech,
			WinRT.Interop.WindowNative.GetWindowHandle(Window!.Handler!.PlatformView!));
		WindowsPlaybackHost.PlayRequested += PortablePlay;
		WindowsPlaybackHost.PauseRequested += PortablePause;
		WindowsPlaybackHost.PreviousRequested += PortablePrevious;
		WindowsPlaybackHost.NextRequested += PortableNext;
	}
	/// <summary>
	/// Remote play only starts or resumes, and remote pause only pauses, so a repeated media key
	/// does not flip the state back.
	/// </summary>
	void PortablePlay()
	{ if (!closed && speech.State is not (ReaderPlaybackState.Playing or ReaderPlaybackState.Preparing)) Toggle("remote.play"); }
	void PortablePause()
	{ if (!closed && speech.State is (ReaderPlaybackState.Playing or ReaderPlaybackState.Preparing)) Pause("remote.pause"); }
	void PortablePrevious() { if (!closed) MoveTo(reading.ParagraphIndex - 1); }
	void PortableNext() { if (!closed) MoveTo(reading.ParagraphIndex + 1); }
	void UnregisterPortableRemote()
	{
		WindowsPlaybackHost.PlayRequested -= PortablePlay;
		WindowsPlaybackHost.PauseRequested -= PortablePause;
		WindowsPlaybackHost.PreviousRequested -= PortablePrevious;
		WindowsPlaybackHost.NextRequested -= PortableNext;
		portableMediaLease?.Dispose();
		portableMediaLease = null;
	}
	/// <summary>
	/// A timing sample: the profile key, the words queued, and a Stopwatch start timestamp, where 0
	/// means playback has not started.
	/// </summary>
	readonly record struct ActiveReadingSample(
		ReadingTimeProfileKey Profile,
		int Words,
		long StartedTimestamp);
}
