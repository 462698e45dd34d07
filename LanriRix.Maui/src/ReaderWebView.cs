using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Dispatching;
using System.Reflection;
using System.Diagnostics;

namespace LanriRix.Maui;

internal sealed class ReaderWebView : WebView, IDisposable
{
	private static long nextViewId;
	/// <summary>
	/// Each instance takes the next value of the shared static counter through Interlocked, so ids
	/// differ even across threads; the id appears only in diagnostic strings.
	/// </summary>
	private readonly long viewId = Interlocked.Increment(ref nextViewId);
	/// <summary>
	/// Counts 'ready' messages from the page; QueuePresentation compares it before and after a send
	/// to drop a window retry if the document reloaded in between.
	/// </summary>
	private int documentReadyCount;
	private int terminationCount;
	/// <summary>
	/// Tick count of the last accepted JavaScript diagnostic; the health timer logs how long ago
	/// that was.
	/// </summary>
	private long lastJavascriptDiagnostic = Environment.TickCount64;
	/// <summary>
	/// Built once from every paragraph's text; Payload and BlockForOffset read blocks from it by
	/// paragraph and offset.
	/// </summary>
	private readonly TextWindow window;
	private readonly IReadOnlyList<ReaderParagraph> paragraphs;
	private readonly string projection;
	/// <summary>
	/// Single-slot gate shared by page-requested window updates and presentation pushes, so their
	/// sends never interleave.
	/// </summary>
	private readonly SemaphoreSlim updates = new(1, 1);
	/// <summary>
	/// Replaced on every InvalidateNavigation; SendResourceAsync links its token so a newer
	/// navigation cancels sends already in progress.
	/// </summary>
	private CancellationTokenSource navigationLifetime = new();
	private bool disposed;
	private bool ready;
	private bool selectionMode;
	private bool resetSelection;
	private bool focusNavigation;
	private double font;
	/// <summary>
	/// Pending scroll target, or null when none; the next presentation push takes it and clears it.
	/// </summary>
	private int? scrollParagraph;
	private int scrollOffset;
	/// <summary>
	/// Starts at -1, before any Highlight call sets a paragraph.
	/// </summary>
	private int highlightParagraph = -1;
	private int highlightOffset;
	private int highlightLength;
	/// <summary>
	/// Bumped by InvalidateNavigation; compared across awaits to detect that a newer navigation
	/// superseded a request.
	/// </summary>
	private long navigationGeneration;
	/// <summary>
	/// Bumped on each real visibility change and sent to the page, so work begun under an earlier
	/// visibility can be told apart.
	/// </summary>
	private long visibilityGeneration;
	private int scrollSentence;
	private bool scrollFollowReading;
	private bool scrollAlignTop;
	private BookTextAnchor? selected;
	private ReaderJavascriptErrors? javascriptErrors;
	private readonly ReaderPresentationGate presentation = new();
	internal ReaderWebResourceStore ReaderResources { get; } = new();
	internal ReaderNativeStateProbe NativeState { get; } = new();

	internal string DocumentUrl => ReaderResources.DocumentUrl;
	internal bool IsReady => ready;
	internal ReaderParagraph? SelectedItem { get; set; }
	internal BookTextAnchor? SelectedAnchor => selected;
	/// <summary>
	/// Sentence splits cached per paragraph index; it is concurrent because Payload and
	/// FollowingSentence also run inside the Task.Run in SendResourceAsync.
	/// </summary>
	readonly ConcurrentDictionary<int, IReadOnlyList<ReadingSentence>> sentences = new();

	internal event Action<Exception>? Failed;
	internal event Action? Ready;
	internal event Action? DocumentRebuilt;
	internal event Action? ManualScroll;
	internal event Action? SelectionStarted;
	internal event Action? TextCopied;
	internal event Action<int>? Tapped;
	internal event Action<int>? Activated;

	/// <summary>
	/// Subscribes to navigation, renderer and theme events before loading the page, so the first
	/// messages and failures from the page are caught.
	/// </summary>
	internal ReaderWebView(IReadOnlyList<ReaderParagraph> paragraphs, string projection, double font)
	{
		this.paragraphs = paragraphs;
		this.projection = projection;
		this.font = font;
		window = new([.. paragraphs.Select(p => p.Text)], 4096);
		Navigating += OnNavigating;
		Navigated += OnNavigated;
		ProcessTerminated += OnProcessTerminated;
		if (Application.Current is { } application)
			application.RequestedThemeChanged += OnThemeChanged;
		LoadDocument();
		// Health timer: returning false after disposal stops it, while the view is hidden it keeps
		// ticking without logging.
		Dispatcher.StartTimer(TimeSpan.FromSeconds(15), () =>
		{
			if (disposed) return false;
			if (!presentation.Active) return true;
			var gap = Environment.TickCount64 - lastJavascriptDiagnostic;
			PlaybackLog.WriteDeferred("reader.web.native.health", visibilityGeneration, highlightParagraph,
				detail: $"{LifecycleDiagnostic()};sinceJsDiagnosticMs={gap}");
			return true;
		});
	}

	/// <summary>
	/// Builds the whole page in memory: four scripts and the font come from manifest resources, and
	/// the font is inlined as a base64 data URL, so the document needs no other fetch to render.
	/// </summary>
	private void LoadDocument()
	{
		var assembly = typeof(ReaderWebView).Assembly;
		using var windowReader = new StreamReader(assembly.GetManifestResourceStream("ReaderWindowScript")!);
		using var viewport = new StreamReader(assembly.GetManifestResourceStream("ReaderViewportScript")!);
		using var diagnostics = new StreamReader(assembly.GetManifestResourceStream("ReaderDiagnosticsScript")!);
		using var resources = new StreamReader(assembly.GetManifestResourceStream("ReaderResourceScript")!);
		using var fontStream = assembly.GetManifestResourceStream("ReaderWebFont")!;
		using var fontBytes = new MemoryStream();
		fontStream.CopyTo(fontBytes);
		var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
		var html = new StringBuilder("<!doctype html><html lang='").Append(WebUtility.HtmlEncode(CultureInfo.CurrentUICulture.Name))
		.Append("'><head><meta name='viewport' content='width=device-width,initial-scale=1'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none';style-src 'unsafe-inline';font-src data:;script-src 'nonce-reader' 'unsafe-eval'\"><style>")
			.Append("@font-face{font-family:ReaderFont;src:url(data:font/ttf;base64,")
			.Append(Convert.ToBase64String(fontBytes.ToArray()))
			.Append(")}body{margin:0;padding:8px;font-family:ReaderFont;font-size:")
			.Append(this.font.ToString(CultureInfo.InvariantCulture))
			.Append("px;line-height:1.35;overflow-wrap:anywhere;background:")
			.Append(dark ? "#1c1c1e;color:white" : "white;color:black")
			.Append("}#reader{white-space:pre-wrap;user-select:none;-webkit-user-select:none}mark{background:transparent;color:inherit;text-decoration:underline}span[role=button]:focus-visible{outline:1px solid currentColor}</style></head><body><main id='reader'></main><script nonce='reader'>")
			.Append("window.readerBridge=(()=>{const queue=[];let pending=false;")
			.Append("function send(){if(pending||!queue.length||document.readyState!=='complete')return;pending=true;")
			.Append("const [kind,data]=queue.shift();location.href='reader://'+kind+'?data='+encodeURIComponent(")
			.Append("btoa(String.fromCharCode(...new TextEncoder().encode(JSON.stringify(data)))));}")
			.Append("return {diagnostics:()=>({queued:queue.length,pending}),emit:(kind,data)=>{queue.push([kind,data]);send();},")
			.Append("ack:()=>{pending=false;setTimeout(send,0);}};})();addEventListener('load',()=>readerBridge.ack());")
			.Append("window.readerBlockCount=").Append(window.Count).Append(';')
			.Append(diagnostics.ReadToEnd())
			.Append(windowReader.ReadToEnd())
			.Append(viewport.ReadToEnd())
			.Append(";readerWindow.apply(")
			.Append(JsonSerializer.Serialize(Payload(0)))
			.Append(",0);readerWindow.setSelection(false,")
			.Append(JsonSerializer.Serialize(UiText.ReadFromHere))
			.Append(");document.fonts.ready.then(()=>requestAnimationFrame(()=>requestAnimationFrame(()=>readerBridge.emit('ready',{}))));</script></body></html>").ToString();
		// Both edits are ordinal string replacements on the finished HTML: one adds a connect-src
		// entry to the Content-Security-Policy, the other inserts the resource script under the
		// same nonce just before the closing tags.
		ReaderResources.SetDocument(html
			.Replace("default-src 'none';", "default-src 'none';connect-src https://reader.leggio.invalid;", StringComparison.Ordinal)
			.Replace("</body></html>", "<script nonce='reader'>" + resources.ReadToEnd() + "</script></body></html>", StringComparison.Ordinal));
		// Set after SetDocument, so the store already holds the HTML when the WebView requests
		// this URL.
		Source = new UrlWebViewSource { Url = DocumentUrl };
	}

	/// <summary>
	/// The presentation state carries a dark flag, so a theme change needs only a new push and no
	/// reload.
	/// </summary>
	void OnThemeChanged(object? sender, AppThemeChangedEventArgs e) => QueuePresentation();

	/// <summary>
	/// Semicolon-separated key=value pairs shared by every lifecycle log entry; a failure reading
	/// native state is logged through the callback instead of being thrown.
	/// </summary>
	private string LifecycleDiagnostic() =>
		$"appPid={Environment.ProcessId};view={viewId};document={documentReadyCount};" +
		$"terminations={terminationCount};navigation={navigationGeneration};" +
		$"visible={presentation.Active};ready={ready};" +
		$"transport={ReaderResources.Diagnostics};{NativeState.Read(error => PlaybackLog.WriteException(
			"reader.web.native.state.failed", error))}";

	internal void RecordNativeState(string reason) => PlaybackLog.Write(
		"reader.web.native.state", visibilityGeneration, highlightParagraph, null,
		"source=" + reason + ";" + LifecycleDiagnostic());

	void OnNavigated(object? sender, WebNavigatedEventArgs e) => PlaybackLog.Write(
		"reader.web.document.navigated", visibilityGeneration, highlightParagraph, null,
		$"result={e.Result};event={e.NavigationEvent};{LifecycleDiagnostic()}");

	void OnProcessTerminated(object? sender, WebViewProcessTerminatedEventArgs e) => RecordNativeTermination();

	/// <summary>Document/page supersession and renderer death are distinct native events.</summary>
	internal void RecordNativeTermination()
	{
		// Terminations reported after disposal are ignored, so the count covers only the view's
		// live lifetime.
		if (disposed) return;
		++terminationCount;
		PlaybackLog.Write("reader.web.renderer.terminated", visibilityGeneration, highlightParagraph, "WebProcessTerminated",
			LifecycleDiagnostic() + ";reason=not-provided-by-platform;stack=not-provided-by-platform");
	}

	/// <summary>
	/// The page's own URL and about:blank pass through, every other navigation is cancelled, and
	/// only the reader scheme is handled. This is async void, so every failure is caught inside,
	/// and the finally acknowledges the message so the page's bridge can send its next one.
	/// </summary>
	private async void OnNavigating(object? sender, WebNavigatingEventArgs e)
	{
		if (e.Url == DocumentUrl)
		{
			PlaybackLog.Write("reader.web.document.navigating", visibilityGeneration, highlightParagraph, null,
				$"event={e.NavigationEvent};{LifecycleDiagnostic()}");
			return;
		}
		if (e.Url == "about:blank") return;
		e.Cancel = true;
		if (disposed || !Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || uri.Scheme != "reader") return;
		// Captured before any await, so this message keeps the token that was current when it
		// arrived.
		var cancellation = presentation.Cancellation;
		try
		{
			var encoded = uri.Query.TrimStart('?');
			// Bodies that lack data= or are longer than 300,000 characters are dropped; because
			// this is inside the try, they are still acknowledged.
			if (!encoded.StartsWith("data=", StringComparison.Ordinal) || encoded.Length > 300_000) return;
			// Reverses the page's encoding: Substring(5) strips "data=", then the string is
			// unescaped and base64-decoded back to UTF-8 JSON bytes.
			var payload = Convert.FromBase64String(Uri.UnescapeDataString(encoded.Substring(5)));
			using var json = JsonDocument.Parse(payload);
			var data = json.RootElement;
			switch (uri.Host)
			{
				case "diagnostic":
					// Over-long payloads and kinds outside the list are ignored, which keeps log
					// names to a fixed set.
					if (data.GetRawText().Length > 6000) break;
					var kind = data.GetProperty("kind").GetString();
					if (kind is not ("boot" or "heartbeat" or "rejection" or "error" or "focus" or
						"scroll-settled" or "resize" or "visibility" or "pageshow" or "pagehide")) break;
					lastJavascriptDiagnostic = Environment.TickCount64;
					PlaybackLog.WriteDeferred("reader.web.js." + kind, visibilityGeneration,
						highlightParagraph, detail: LifecycleDiagnostic() + ";state=" + data.GetRawText());
					break;
				case "ready":
					// A second ready means the page was rebuilt. With a DocumentRebuilt
					// subscriber, that handler alone runs; with none, the view pushes state and
					// raises Ready as it does on the first load.
					var rebuilt = ready;
					ready = true;
					++documentReadyCount;
					PlaybackLog.Write("reader.web.document.ready", visibilityGeneration, highlightParagraph,
						detail: $"rebuilt={rebuilt};{LifecycleDiagnostic()}");
					if (rebuilt && DocumentRebuilt is not null) DocumentRebuilt();
					else
					{
						QueuePresentation();
						Ready?.Invoke();
					}
					break;
				case "window":
					// Window requests are ignored while hidden or when the center is outside 0 to
					// window.Count - 1; a true jump flag makes the center block the scroll target
					// too.
					if (!presentation.Active) break;
					var center = data.GetProperty("center").GetInt32();
					if (center < 0 || center >= window.Count) break;
					await updates.WaitAsync(cancellation);
					try
					{
						if (!disposed && presentation.Active)
							await ApplyWindowAsync(center, data.GetProperty("jump").GetBoolean() ? center : null,
								expectedEpoch: data.GetProperty("epoch").GetInt64(), cancellation: cancellation);
					}
					finally
					{
						updates.Release();
					}
					break;
				case "manual":
					if (!ready) break;
					var manualSource = data.TryGetProperty("source", out var sourceElement)
						? sourceElement.GetString() : null;
					// Unknown or missing gesture sources are logged as "unknown", and a missing or
					// non-numeric scrollY is logged as NaN.
					if (manualSource is not ("wheel" or "touchmove" or "scrollbar" or "keydown")) manualSource = "unknown";
					var scrollY = data.TryGetProperty("scrollY", out var scrollElement)
						&& scrollElement.ValueKind == JsonValueKind.Number && scrollElement.TryGetDouble(out var scroll)
						? scroll : double.NaN;
					PlaybackLog.WriteDeferred("reader.web.manual", visibilityGeneration, highlightParagraph,
						detail: $"source={manualSource};scrollY={scrollY};pendingScroll={scrollParagraph};navigation={navigationGeneration}");
					// A user gesture during async startup or explicit positioning outranks
					// the pending report/search/spoken-text window. Retire that request's
					// cancellation before the scroll event publishes the visible paragraph.
					InvalidateNavigation();
					// Dropping the pending target and pushing again keeps the page from jumping
					// back to a position the user already scrolled away from.
					if (scrollParagraph is not null)
					{
						scrollParagraph = null;
						QueuePresentation();
					}
					ManualScroll?.Invoke();
					break;
				case "viewport":
					// Logged only; any missing property throws and lands in the general catch,
					// which reports it through Failed.
					var phase = data.GetProperty("phase").GetString() == "settled-500ms" ?
						"reader.web.viewport.settled" : "position.viewport.observed";
					PlaybackLog.WriteDeferred(phase, 0, data.GetProperty("paragraph").GetInt32(), detail:
						$"projection={projection};phase={data.GetProperty("phase").GetString()};anchor={data.GetProperty("anchorId").GetString()};found={data.GetProperty("found")};visible={data.GetProperty("visible")};top={data.GetProperty("top")};bottom={data.GetProperty("bottom")};jsHeight={data.GetProperty("height")};scrollY={data.GetProperty("scrollY")};firstParagraph={data.GetProperty("firstParagraph")};lastParagraph={data.GetProperty("lastParagraph")};blocks={data.GetProperty("blocks")};nativeWidth={Width};nativeHeight={Height}");
					break;
				case "activate":
				case "tap":
					var tapped = data.GetProperty("paragraph").GetInt32();
					// Taps are out-of-range checked and ignored in selection mode, so text
					// selection doesn't also trigger navigation.
					if (tapped < 0 || tapped >= paragraphs.Count || selectionMode) break;
					if (uri.Host == "activate") Activated?.Invoke(tapped);
					else Tapped?.Invoke(tapped);
					break;
				case "selection":
					if (!selectionMode) break;
					var startParagraph = data.GetProperty("paragraph").GetInt32();
					var startOffset = data.GetProperty("offset").GetInt32();
					var endParagraph = data.GetProperty("endParagraph").GetInt32();
					var endOffset = data.GetProperty("endOffset").GetInt32();
					// Both ends must lie within their paragraphs' text, and a single-paragraph
					// range must be non-empty.
					if (startParagraph < 0 || endParagraph < startParagraph || endParagraph >= paragraphs.Count ||
						startOffset < 0 || startOffset > paragraphs[startParagraph].Text.Length ||
						endOffset < 0 || endOffset > paragraphs[endParagraph].Text.Length ||
						(startParagraph == endParagraph && endOffset <= startOffset)) break;
					// Builds the text natively from the paragraphs, not from the page. For
					// example, start (2,5) and end (4,3) give paragraph 2 from offset 5, a blank
					// line, all of paragraph 3, a blank line, then the first 3 characters of
					// paragraph 4.
					var value = startParagraph == endParagraph
						? paragraphs[startParagraph].Text[startOffset..endOffset]
						: paragraphs[startParagraph].Text[startOffset..] + "\n\n" + string.Join("\n\n", paragraphs.Skip(startParagraph + 1).Take(endParagraph - startParagraph - 1).Select(it => it.Text)
							.Append(paragraphs[endParagraph].Text[..endOffset]));
					if (value.Length > 100_000) break;
					// The end paragraph and end offset stay null for a single-paragraph selection.
					selected = new(projection, startParagraph, startOffset, value.Length, value, startParagraph == endParagraph ? null : endParagraph,
						startParagraph == endParagraph ? null : endOffset);
					SelectionStarted?.Invoke();
					break;
				case "selection-cleared":
					selected = null;
					break;
				case "copied":
					TextCopied?.Invoke();
					break;
				case "failure":
					// The page reports a failure without details; the collector then reads the
					// recorded errors through script.
					await RecordJavascriptErrorsAsync();
					break;
				default:
					break;
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested || disposed)
		{
		}
		catch (Exception error)
		{
			if (!disposed)
			{
				PlaybackLog.WriteException("reader.web.callback.failed", error);
				Failed?.Invoke(error);
			}
		}
		finally
		{
			// Acknowledgement failures are logged and not rethrown, because nothing in an async
			// void could observe them.
			try { if (!disposed) await EvaluateJavaScriptAsync("readerBridge.ack();true"); }
			catch (Exception error) { PlaybackLog.WriteException("reader.web.ack.failed", error); }
		}
	}

	internal void SetSelection(bool enabled)
	{
		selectionMode = enabled;
		// Leaving selection mode also drops the native selection so it can't outlive the mode.
		if (!enabled) selected = null;
		QueuePresentation();
	}

	internal void ClearSelection()
	{
		selected = null;
		// Native state is cleared at once; the page-side clear is fire-and-forget and logs its own
		// errors.
		_ = ClearSelectionAsync();
	}

	private async Task ClearSelectionAsync()
	{
		try
		{
			if (ready && !disposed)
				await EvaluateJavaScriptAsync("getSelection().removeAllRanges();true");
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("reader.web.selection.clear.failed", error);
		}
	}

	internal void SetFont(double value, int paragraph, int sentence)
	{
		font = value;
		// A valid paragraph is re-anchored top-aligned at the given sentence so the reflow after a
		// size change keeps the place; otherwise only the new size is pushed.
		if (paragraph is >= 0 && paragraph < paragraphs.Count) ScrollToPosition(paragraph, sentence, true);
		else QueuePresentation();
	}

	/// <summary>
	/// The fresh source is in place before the old one is cancelled, so continuations run by the
	/// cancellation already see the new lifetime and the higher generation.
	/// </summary>
	private void InvalidateNavigation()
	{
		++navigationGeneration;
		var previous = navigationLifetime;
		navigationLifetime = new();
		previous.Cancel();
		previous.Dispose();
	}

	internal void FocusNavigationAnchor()
	{
		focusNavigation = true;
		QueuePresentation();
	}

	internal void Highlight(int paragraph, int offset, int length)
	{
		// Unchanged values return early, so repeated highlight calls from playback don't queue
		// redundant pushes.
		if (highlightParagraph == paragraph && highlightOffset == offset && highlightLength == length) return;
		highlightParagraph = paragraph; highlightOffset = offset; highlightLength = length;
		QueuePresentation();
	}

	internal void SetPresentationActive(bool active)
	{
		// Nothing happens when the gate's SetActive returns false; otherwise in-flight sends are
		// cancelled and the visibility generation moves on before a push on becoming visible.
		if (!presentation.SetActive(active)) return;
		InvalidateNavigation();
		++visibilityGeneration;
		if (active) QueuePresentation();
	}

	internal ReadingSentence? SentenceAt(int paragraph, int offset) =>
		ReadingSentences.At(Sentences(paragraph), offset);

	internal void ScrollTo(ReaderParagraph paragraph, ScrollToPosition position, bool animate) =>
		ScrollToPosition(paragraph.PlaybackIndex, 0);

	/// <summary>
	/// The static lambda gets the paragraph list as an argument, so each cache miss splits the text
	/// without allocating a closure.
	/// </summary>
	private IReadOnlyList<ReadingSentence> Sentences(int paragraph) =>
		sentences.GetOrAdd(paragraph, static (index, all) => ReadingSentences.Split(all[index].Text), paragraphs);

	internal void ScrollToPosition(int paragraph, int sentence, bool alignTop = false)
	{
		InvalidateNavigation();
		selected = null;
		resetSelection = true; scrollParagraph = paragraph; var spoken = Sentences(paragraph);
		// The sentence index is clamped, so a paragraph with 3 sentences asked for sentence 7
		// scrolls to sentence 2; a paragraph with no sentences uses index 0 at offset 0.
		var item = spoken.Count == 0 ? new(0, 0, 0) : spoken[Math.Clamp(sentence, 0, spoken.Count - 1)];
		scrollSentence = item.Index;
		scrollFollowReading = false;
		scrollOffset = item.Start; scrollAlignTop = alignTop;
		QueuePresentation();
	}

	/// <summary>
	/// Targets the sentence containing the offset. Follow-reading is turned off when aligning to
	/// the top, and the offset is clamped to the text, so offset 12 in a 10-character paragraph
	/// becomes 9 and an empty paragraph gives 0.
	/// </summary>
	internal void ScrollToSentence(int paragraph, int offset, bool followReading = true, bool alignTop = false)
	{
		InvalidateNavigation();
		var item = Sentences(paragraph).FirstOrDefault(s => offset >= s.Start && offset < s.Start + s.Length);
		scrollParagraph = paragraph;
		scrollSentence = item.Index;
		scrollFollowReading = followReading && !alignTop;
		scrollAlignTop = alignTop;
		scrollOffset = Math.Clamp(item.Length > 0 ? item.Start : offset, 0, Math.Max(0, paragraphs[paragraph].Text.Length - 1));
		QueuePresentation();
	}

	/// <summary>
	/// Returns the next sentence's anchor id in paragraph_sentence form, skipping paragraphs with
	/// no sentences. For example, after sentence 1 of a two-sentence paragraph 4, with paragraph 5
	/// empty, it returns "6_0"; after the last sentence of the book it returns null.
	/// </summary>
	private string? FollowingSentence(int paragraph, int sentence)
	{
		if (sentence + 1 < Sentences(paragraph).Count) return paragraph + "_" + (sentence + 1);
		for (var next = paragraph + 1; next < paragraphs.Count; ++next)
			if (Sentences(next).Count > 0) return next + "_0";
		return null;
	}

	private sealed record SentenceMarker(string Id, int Offset, string Label);

	/// <summary>
	/// For each block around the center, adds a start marker only where a sentence begins inside
	/// the block and an end marker only where it ends inside it. With a block at offset 100 of
	/// length 50, sentence 120–180 gets only "p_i", and sentence 80–130 gets only "p_i_end" at 130.
	/// </summary>
	private object[] Payload(int center) => [.. window.Around(center, 32_768).Select(block =>
	{
		var markers = new List<SentenceMarker>();
		foreach (var item in Sentences(block.Paragraph))
		{
			var end = item.Start + item.Length;
				if (item.Start >= block.Offset + block.Text.Length || end <= block.Offset) continue;
				var label = ReadingSentences.VisibleLabel(paragraphs[block.Paragraph].Text, item, block.Offset, block.Text.Length);
				if (item.Start >= block.Offset && item.Start < block.Offset + block.Text.Length)
					markers.Add(new($"{block.Paragraph}_{item.Index}", item.Start, label));
				if (end > block.Offset && end <= block.Offset + block.Text.Length)
					markers.Add(new($"{block.Paragraph}_{item.Index}_end", end, label));
			}
		// Anonymous shape serialized to JSON for readerWindow.apply, both in the initial page and
		// in window packets.
		return new { block.Index, block.Paragraph, block.Offset, block.Text, Sentences = markers };
		})];

	private void QueuePresentation()
	{
		// Nothing is sent before the page reports ready or after disposal; each call takes a new
		// gate ticket, so an older queued push that is no longer current skips its send.
		if (presentation.Next() is not { } current || !ready || disposed) return;
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			var entered = false;
			try
			{
				await updates.WaitAsync(current.Cancellation);
				entered = true;
					if (!disposed && presentation.Current(current))
					{
						var jump = scrollParagraph;
						var offset = scrollOffset;
						var sentence = scrollSentence;
						var follow = scrollFollowReading;
						var alignTop = scrollAlignTop;
						// The scroll target, selection reset and focus request are one-shot: they
						// are copied and cleared here so they are sent once.
						var clear = resetSelection;
						var focus = focusNavigation;
						scrollParagraph = null;
						resetSelection = false;
						focusNavigation = false;
					if (!disposed)
					{
					// Follow anchors are left null here and filled by PreparePresentation, because
					// they require sentence lookups done off the UI thread.
					var state = new
					{
						selectionMode,
						font,
						dark = Application.Current?.RequestedTheme == AppTheme.Dark,
						paragraph = highlightParagraph,
						offset = highlightOffset,
						length = highlightLength,
						scroll = jump,
							scrollOffset = offset,
							anchorId = jump is null ? null : jump + "_" + sentence,
							endAnchorId = jump is null ? null : jump + "_" + sentence + "_end",
							followAnchorId = (string?)null,
							followEndAnchorId = (string?)null,
							followReading = follow && jump is not null, resetSelection = clear,
							focusAnchor = focus, alignTop
						};
						if (focus && !selectionMode) Focus();
						if (jump is not null)
							PlaybackLog.WriteDeferred("reader.web.scroll.request", visibilityGeneration, (int)jump,
								detail: $"offset={offset};sentence={sentence};follow={follow};alignTop={alignTop};navigation={navigationGeneration}");
						// Finds the block that holds the scroll target; it is used only if the
						// page reports that window missing.
						int? center = jump is null ? null : window.BlockForOffset(jump.Value, offset);
						ReaderResourcePacket PreparePresentation(bool includeWindow)
						{
							var following = follow && jump is { } value ? FollowingSentence(value, sentence) : null;
							var prepared = state with
							{
								followAnchorId = following,
								followEndAnchorId = following is null ? null : following + "_end"
							};
							return new(includeWindow && center is { } middle ? Convert.ToBase64String(
								JsonSerializer.SerializeToUtf8Bytes(Payload(middle))) : null, center, clear,
								Presentation: Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(prepared)));
						}
						// Captured so the window retry runs only if no navigation, visibility
						// change or document reload happened during the first send.
						var requestStarted = navigationGeneration;
						var requestVisibility = visibilityGeneration;
						var requestDocument = documentReadyCount;
						// The first send omits the window payload; only a WindowMissing result
						// leads to a second send carrying the blocks around the target.
						var result = await SendResourceAsync(() => PreparePresentation(false), cancellation: current.Cancellation);
						if (result == ReaderWebResourceStore.WindowMissing && !disposed && requestStarted == navigationGeneration &&
							requestVisibility == visibilityGeneration && requestDocument == documentReadyCount)
							await SendResourceAsync(() => PreparePresentation(true),
								cancellation: current.Cancellation, windowRetry: true);
					}
				}
			}
			catch (OperationCanceledException) when (current.Cancellation.IsCancellationRequested) { }
			catch (Exception error)
			{
				if (!disposed)
				{
					PlaybackLog.WriteException("reader.web.present.failed", error);
					Failed?.Invoke(error);
				}
			}
			finally
			{
				// Released only if WaitAsync succeeded; a wait cancelled by the ticket never
				// entered the semaphore.
				if (entered) updates.Release();
			}
		});
	}

	/// <summary>
	/// The second argument is cancelOnInput, so only window updates that jump are treated as
	/// navigation that a later navigation overrides.
	/// </summary>
	private Task<string> ApplyWindowAsync(int center, int? jump, bool reset = false, long? expectedEpoch = null,
		CancellationToken cancellation = default) =>
		SendResourceAsync(() => new ReaderResourcePacket(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Payload(center))),
			jump, reset, expectedEpoch), jump is not null, cancellation);

	private async Task RecordJavascriptErrorsAsync()
	{
		try
		{
			// The collector is created on first use and reused; each script it runs is limited to
			// 10 seconds, and collection failures are logged, not thrown.
			javascriptErrors ??= new(script => EvaluateJavaScriptAsync(script).WaitAsync(TimeSpan.FromSeconds(10)),
				diagnostic => PlaybackLog.Write("reader.web.script.failed", visibilityGeneration, highlightParagraph,
					"JavaScriptError", LifecycleDiagnostic() + ";failure=" + diagnostic));
			await javascriptErrors.DrainAsync();
		}
		catch (Exception error)
		{
			PlaybackLog.WriteException("reader.web.script.collect.failed", error, visibilityGeneration, highlightParagraph);
		}
	}

	/// <summary>
	/// Builds and registers the packet off the UI thread, asks the page to take it by operation id
	/// within 10 seconds, then waits up to 15 seconds for the completion string. It returns "false"
	/// when disposed or superseded by navigation, and rethrows caller cancellation and other
	/// errors.
	/// </summary>
	private async Task<string> SendResourceAsync(Func<ReaderResourcePacket> prepare, bool cancelOnInput = true,
		CancellationToken cancellation = default, bool windowRetry = false)
	{
		cancellation.ThrowIfCancellationRequested();
		var started = Stopwatch.StartNew();
		var targetParagraph = highlightParagraph;
		var generation = navigationGeneration;
		var visibility = visibilityGeneration;
		// Cancelled by either the caller's token or the next InvalidateNavigation.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, navigationLifetime.Token);
		var navigationToken = linked.Token;
		var operation = await Task.Run(() =>
		{
			cancellation.ThrowIfCancellationRequested();
			return ReaderResources.Begin(prepare());
		});
		var phase = "dispatch";
		try
		{
			if (disposed) return "false";
			cancellation.ThrowIfCancellationRequested();
			navigationToken.ThrowIfCancellationRequested();
			// Tells the page the request only claims ownership when navigation moved on after this
			// send captured its generation.
			var ownershipOnly = cancelOnInput && generation != navigationGeneration;
			await EvaluateJavaScriptAsync(
				$"readerResource.request({operation.Id},{(ownershipOnly ? "true" : "false")},{visibility},{generation},{(windowRetry ? "true" : "false")})")
				.WaitAsync(TimeSpan.FromSeconds(10), navigationToken);
			phase = "completion";
			var completion = await operation.Completion.Task.WaitAsync(TimeSpan.FromSeconds(15), navigationToken);
			// Only slow completions of a second or more, or a "false" result, are logged, to keep
			// the log small.
			if (started.ElapsedMilliseconds >= 1000 || completion == "false") PlaybackLog.WriteDeferred(
				"reader.web.resource.completed", visibility, targetParagraph,
				detail: $"{operation.Diagnostic};result={completion};durationMs={started.ElapsedMilliseconds};navigation={generation}->{navigationGeneration}");
			return completion;
		}
		catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && !disposed &&
			navigationToken.IsCancellationRequested)
		{
			PlaybackLog.WriteDeferred("reader.web.resource.superseded", visibility, targetParagraph,
				detail: $"{operation.Diagnostic};durationMs={started.ElapsedMilliseconds};navigation={generation}->{navigationGeneration}");
			return "false";
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested || disposed)
		{
			throw;
		}
		catch (Exception error)
		{
			// Other errors, timeouts included, trigger collection of page-side script errors
			// before logging the phase that failed and rethrowing.
			await RecordJavascriptErrorsAsync();
			PlaybackLog.WriteException("reader.web.resource.failed", error, visibility, targetParagraph,
				$"phase={phase};{operation.Diagnostic};durationMs={started.ElapsedMilliseconds};navigation={generation}->{navigationGeneration};visibility={visibility}->{visibilityGeneration};ready={ready};disposed={disposed}");
			throw;
		}
		finally
		{
			// The operation is removed from the store on every path so completed or abandoned
			// packets aren't kept.
			ReaderResources.Remove(operation.Id);
		}
	}

	public void Dispose()
	{
		// Repeated calls return at once; disposed is set before teardown so callbacks still
		// running see it and stop.
		if (disposed) return;
		PlaybackLog.Write("reader.web.dispose", visibilityGeneration, highlightParagraph,
			detail: LifecycleDiagnostic());
		disposed = true;
		Navigated -= OnNavigated;
		Navigating -= OnNavigating;
		ProcessTerminated -= OnProcessTerminated;
		presentation.Dispose();
		navigationLifetime.Cancel();
		navigationLifetime.Dispose();
		ReaderResources.Dispose();
		if (Application.Current is { } application) application.RequestedThemeChanged -= OnThemeChanged;
	}
}
