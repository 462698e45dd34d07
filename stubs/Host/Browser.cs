// Stand-in for the WebView2 Runtime: Debian's chromium, headless, driven through PuppeteerSharp.
// One browser serves the host; each WebView2 control gets a page of its own (BrowserEngine).
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using IBrowser = PuppeteerSharp.IBrowser;

namespace Leggio.Host;

static class Browser
{
    const string Executable = "/usr/bin/chromium";
    static readonly object gate = new();
    static Task<IBrowser>? launching;
    static string? profile;
    static Process? process;

    public static Task<IBrowser> Get()
    {
        lock (gate) return launching ??= Task.Run(Launch);
    }

    static async Task<IBrowser> Launch()
    {
        if (!File.Exists(Executable)) throw new FileNotFoundException("chromium is not installed (apt-get install chromium).", Executable);
        // A new empty profile per run. The reader page reports through reader:// navigations;
        // allowing that scheme for its origin keeps Chromium from opening its (invisible)
        // external-protocol dialog, which would block the page's input.
        profile = Directory.CreateTempSubdirectory("leggio-chromium-").FullName;
        Directory.CreateDirectory(Path.Combine(profile, "Default"));
        File.WriteAllText(Path.Combine(profile, "Default", "Preferences"),
            """{"protocol_handler":{"allowed_origin_protocol_pairs":{"https://reader.leggio.invalid":{"reader":true}}}}""");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = Executable,
            Headless = true,
            UserDataDir = profile,
            Args =
            [
                "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--disable-dev-shm-usage",
            ],
            // The browser runs on the system's own clock, not on a faked one the host was started with.
            Env = { ["BROWSER"] = "/bin/true", ["LD_PRELOAD"] = "" },
            DefaultViewport = new ViewPortOptions { Width = 800, Height = 600 }, // a WebView's size (WebViews.Viewport)
        });
        process = browser.Process;
        return browser;
    }

    /// <summary>Ends the browser (the host is closing); its profile goes with it.</summary>
    public static void Stop()
    {
        Task<IBrowser>? running;
        lock (gate) (running, launching) = (launching, null);
        if (running is null) return;
        try
        {
            if (running.IsCompletedSuccessfully) running.Result.CloseAsync().Wait(TimeSpan.FromSeconds(3));
        }
        catch (Exception) { }
        try { if (process is { HasExited: false }) process.Kill(entireProcessTree: true); }
        catch (Exception) { }
        try { if (profile is not null) Directory.Delete(profile, recursive: true); }
        catch (Exception) { }
    }
}

/// <summary>
/// The browser page behind one WebView2 control. Navigations of the main frame raise the
/// control's NavigationStarting (a cancelled one is aborted) and NavigationCompleted; every request
/// goes to the core's WebResourceRequested filters first, and what no filter answers is left to
/// the network only for about: and data: (the machine has no other). Script navigations to other
/// schemes (reader://, leggio-startup://) arrive as Page.frameRequestedNavigation and raise
/// NavigationStarting only, as the page stays where it is. Events are raised on the UI thread.
/// </summary>
sealed class BrowserEngine(UiThread ui) : IWebView2Engine
{
    /// <summary>What the page shows, read from its DOM every few hundred milliseconds while on screen.</summary>
    public sealed record Summary(string Font, string[] Lines, string Spoken = "");

    const string SummaryScript = """
        (() => {
          const root = document.querySelector('#reader') || document.body;
          if (!root) return { font: '', lines: [] };
          const font = getComputedStyle(root).fontSize;
          const blocks = root.querySelectorAll('[data-paragraph]');
          const lines = [];
          if (blocks.length) {
            for (const block of blocks) {
              const box = block.getBoundingClientRect();
              // A paragraph shows when it starts in view, or fills the upper half of the view.
              if (box.top >= innerHeight || box.top < 0 && box.bottom <= innerHeight / 2) continue;
              lines.push(block.innerText.trim());
              if (lines.length === 3) break;
            }
          } else lines.push(...(root.innerText || '').split('\n').filter(line => line.trim()).slice(0, 3));
          // The spoken sentence and word, as highlighted (span.reader-sentence, mark.reader-word).
          const sentence = [...root.querySelectorAll('.reader-sentence')].map(e => e.textContent).join('').trim();
          const word = root.querySelector('mark.reader-word');
          return { font, lines, spoken: sentence + (word ? ' [' + word.textContent.trim() + ']' : '') };
        })()
        """;

    IPage? page;
    WebView2? control;
    string? cancelled;
    bool closed;

    public string State { get; private set; } = "starting";
    public string Url { get; private set; } = "about:blank";
    public Summary Shown { get; private set; } = new("", []);
    /// <summary>Set by the screen each time it shows this page; the DOM is read only while shown.</summary>
    public DateTime SeenAt { get; set; }

    public async Task<string> StartAsync(WebView2 control)
    {
        this.control = control;
        try
        {
            var browser = await Browser.Get();
            page = await browser.NewPageAsync();
            if (closed)
            {
                await page.CloseAsync();
                throw new ObjectDisposedException(nameof(WebView2), "closed while starting");
            }
            page.Request += OnRequest;
            page.Client.MessageReceived += OnMessage;
            page.FrameNavigated += OnFrameNavigated;
            page.Console += (_, e) =>
            {
                if (!e.Message.Text.StartsWith("Not allowed to launch", StringComparison.Ordinal))
                    Console.Error.WriteLine($"[browser] {e.Message.Type}: {e.Message.Text}");
            };
            page.PageError += (_, e) => Console.Error.WriteLine("[browser] page error: " + e.Message);
            await page.SetRequestInterceptionAsync(true);
            _ = ReadShownAsync();
            var version = await browser.GetVersionAsync();
            State = "blank";
            return version[(version.IndexOf('/') + 1)..];
        }
        catch (Exception error)
        {
            State = "no browser: " + Output.OneLine(error.Message);
            throw;
        }
    }

    Task<T> OnUi<T>(Func<T> work) => ui.InvokeAsync(work);

    static bool IsHttp(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    bool Starting(string uri) => !closed && control!.RaiseNavigationStarting(uri, userInitiated: false);

    public async Task NavigateAsync(string uri)
    {
        if (page is null) return;
        // http(s) navigations raise NavigationStarting from request interception; about: and
        // data: are not intercepted, so they raise it here.
        if (!IsHttp(uri) && await OnUi(() => Starting(uri))) return;
        await Navigate(uri, () => page.GoToAsync(uri));
    }

    public Task NavigateToStringAsync(string html) =>
        NavigateAsync("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));

    public Task ReloadAsync() => page is null ? Task.CompletedTask : Navigate(Url, () => page.ReloadAsync());

    public Task GoBackAsync() => page is null ? Task.CompletedTask : Navigate("", async () =>
    {
        history = Math.Max(0, history - 2);
        return await page.GoBackAsync();
    });

    /// <summary>Documents the page has shown (its first about:blank not counted).</summary>
    int history;

    public bool CanGoBack => history > 1;

    /// <summary>Runs a navigation the control asked for and raises NavigationCompleted, unless it was cancelled.</summary>
    async Task Navigate(string uri, Func<Task<IResponse>> go)
    {
        State = "loading";
        cancelled = null;
        bool success;
        var status = CoreWebView2WebErrorStatus.Unknown;
        try
        {
            var response = await go();
            success = response is null || response.Ok;
        }
        catch (Exception error) when (error is NavigationException or TimeoutException or PuppeteerException)
        {
            if (closed || cancelled is not null) return;
            success = false;
            status = error is TimeoutException ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.ConnectionAborted;
        }
        State = success ? "ready" : "failed";
        var loaded = success ? Url : uri;
        ui.Dispatch(() => { if (!closed) control!.RaiseNavigationCompleted(loaded, success, status); });
    }

    void OnFrameNavigated(object? sender, FrameNavigatedEventArgs e)
    {
        if (e.Frame.ParentFrame is not null) return;
        Url = e.Frame.Url;
        history++;
        Shown = new("", []);
    }

    async void OnRequest(object? sender, RequestEventArgs e)
    {
        var request = e.Request;
        try
        {
            if (request.IsNavigationRequest && request.Frame?.ParentFrame is null && IsHttp(request.Url)
                && await OnUi(() => Starting(request.Url)))
            {
                cancelled = request.Url;
                await request.AbortAsync(RequestAbortErrorCode.Aborted);
                return;
            }
            var response = await OnUi(() => closed ? null : control!.CoreWebView2?.RaiseWebResourceRequested(request.Url));
            if (response is not null)
            {
                await request.RespondAsync(Respond(response));
                return;
            }
            if (request.Url.StartsWith("about:", StringComparison.Ordinal) || request.Url.StartsWith("data:", StringComparison.Ordinal))
                await request.ContinueAsync();
            else
                await request.AbortAsync(RequestAbortErrorCode.AddressUnreachable);
        }
        catch (Exception error)
        {
            if (!closed) Console.Error.WriteLine($"[browser] request {request.Url} failed: {error.Message}");
            try { await request.AbortAsync(RequestAbortErrorCode.Failed); }
            catch (Exception) { }
        }
    }

    static ResponseData Respond(CoreWebView2WebResourceResponse response)
    {
        var body = new MemoryStream();
        using (var content = response.Content.AsStream())
        {
            content.Position = 0;
            content.CopyTo(body);
        }
        return new ResponseData
        {
            Status = (HttpStatusCode)response.StatusCode,
            Headers = response.Headers.ToDictionary(header => header.Key, header => (object)header.Value, StringComparer.OrdinalIgnoreCase),
            BodyData = body.ToArray(),
        };
    }

    void OnMessage(object? sender, MessageEventArgs e)
    {
        if (e.MessageID != "Page.frameRequestedNavigation" || closed) return;
        var data = e.MessageData;
        var url = data.TryGetProperty("url", out var value) ? value.GetString() ?? "" : "";
        var frame = data.TryGetProperty("frameId", out var id) ? id.GetString() : null;
        if (frame != page?.MainFrame.Id || IsHttp(url)) return;
        // Posted at once, so the page's messages reach the app in the order it sent them.
        ui.Dispatch(() => Starting(url));
    }

    /// <summary>Encoded as JSON.stringify encodes: only what JSON requires is escaped.</summary>
    static readonly JsonSerializerOptions Stringify = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The result JSON-encoded, as ExecuteScriptAsync gives it ("null" for undefined, unencodable or thrown).</summary>
    public async Task<string> ExecuteScriptAsync(string script)
    {
        if (page is null || closed) return "null";
        try
        {
            var answer = await page.Client.SendAsync("Runtime.evaluate",
                new Dictionary<string, object> { ["expression"] = script, ["returnByValue"] = true });
            if (answer is not { } result || result.TryGetProperty("exceptionDetails", out _)
                || !result.GetProperty("result").TryGetProperty("value", out var encoded)) return "null";
            return JsonSerializer.Serialize(encoded, Stringify);
        }
        catch (PuppeteerException)
        {
            return "null";
        }
    }

    async Task ReadShownAsync()
    {
        while (!closed)
        {
            await Task.Delay(250);
            if (DateTime.UtcNow - SeenAt > TimeSpan.FromSeconds(1) || State is not "ready") continue;
            try
            {
                var json = await ExecuteScriptAsync(SummaryScript);
                if (json == "null") continue;
                using var summary = JsonDocument.Parse(json);
                Shown = new(summary.RootElement.GetProperty("font").GetString() ?? "",
                    summary.RootElement.GetProperty("lines").EnumerateArray().Select(line => Output.OneLine(line.GetString())).ToArray(),
                    Output.OneLine(summary.RootElement.GetProperty("spoken").GetString()));
            }
            catch (Exception) { }
        }
    }

    public async Task ScreenshotAsync(string path)
    {
        if (page is null || closed) throw new InvalidOperationException("the page is closed");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await page.ScreenshotAsync(path);
    }

    /// <summary>
    /// Selects the first occurrence of the text on the page (the reader's text, else the body) as
    /// a person dragging over it would: a DOM Range made the document's selection, so the page gets
    /// its selectionchange. Then waits until the page's reports to the app have been taken (its
    /// bridge drained). False when the text is not on the page or not selectable there.
    /// </summary>
    public async Task<bool> SelectAsync(string text)
    {
        const string Script = """
            (text => {
              const root = document.querySelector('#reader') || document.body, nodes = [];
              let all = '';
              for (const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT); walker.nextNode();) {
                nodes.push([walker.currentNode, all.length]);
                all += walker.currentNode.data;
              }
              const start = all.indexOf(text);
              if (!text || start < 0) return false;
              const at = (offset, end) => nodes.map(([node, from]) => [node, offset - from])
                .find(([node, inside]) => inside >= 0 && (end ? inside <= node.data.length : inside < node.data.length));
              // Text the page keeps unselectable (user-select: none) cannot be dragged over.
              if (getComputedStyle(at(start, false)[0].parentElement).userSelect === 'none') return false;
              const range = document.createRange();
              range.setStart(...at(start, false));
              range.setEnd(...at(start + text.length, true));
              getSelection().removeAllRanges();
              getSelection().addRange(range);
              return true;
            })
            """;
        if (await ExecuteScriptAsync($"{Script}({JsonSerializer.Serialize(text)})") != "true") return false;
        for (var waited = 0; waited < 5000; waited += 100)
        {
            await Task.Delay(100);
            if (waited >= 300 && await ExecuteScriptAsync("(b => !b || !b.diagnostics().queued && !b.diagnostics().pending)(window.readerBridge)") == "true")
                break;
        }
        return true;
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        State = "closed";
        Console.Error.WriteLine("[browser] page closed: " + (Url.StartsWith("data:", StringComparison.Ordinal) ? "(html)" : Url));
        if (page is { } open) _ = open.CloseAsync().ContinueWith(_ => { }, TaskScheduler.Default);
    }
}
