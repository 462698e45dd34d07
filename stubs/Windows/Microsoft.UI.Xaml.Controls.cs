// Stand-in for the Windows platform API (Microsoft.UI.Xaml.Controls), which does not exist off Windows.
using Microsoft.UI.Xaml.Documents;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace Microsoft.UI.Xaml.Controls
{
    public class ScrollViewer : FrameworkElement
    {
        public event EventHandler<object>? DirectManipulationStarted;

        /// <summary>Stand-in only: a touch scroll begins.</summary>
        public void RaiseDirectManipulationStarted() => DirectManipulationStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Text made of runs. TextPointer offsets count symbols as WinUI does: each run adds one
    /// symbol before and one after its characters. Layout is a fixed grid of
    /// CharacterWidth x LineHeight cells wrapped at ActualWidth.
    /// </summary>
    public class TextBlock : FrameworkElement
    {
        internal const double CharacterWidth = 8;
        internal const double LineHeight = 20;
        int selectionStart, selectionEnd;

        public TextBlock() => Inlines = new InlineCollection(this);

        public InlineCollection Inlines { get; }
        public bool IsTextSelectionEnabled { get; set; }
        public event RoutedEventHandler? SelectionChanged;

        public TextPointer ContentStart => new(this, 0);
        public TextPointer ContentEnd => new(this, SymbolCount);
        public TextPointer SelectionStart => new(this, selectionStart);
        public string SelectedText => TextBetween(selectionStart, selectionEnd);

        public void Select(TextPointer start, TextPointer end)
        {
            int from = Math.Clamp(Math.Min(start.Offset, end.Offset), 0, SymbolCount);
            int to = Math.Clamp(Math.Max(start.Offset, end.Offset), 0, SymbolCount);
            if (from == selectionStart && to == selectionEnd) return;
            selectionStart = from;
            selectionEnd = to;
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>New content drops the selection, as re-rendered text does on Windows.</summary>
        internal void ContentChanged() => selectionStart = selectionEnd = 0;

        int SymbolCount => Inlines.OfType<Run>().Sum(run => run.Text.Length + 2);

        internal int RunStart(Inline inline)
        {
            int offset = 0;
            foreach (var run in Inlines.OfType<Run>())
            {
                if (ReferenceEquals(run, inline)) return offset + 1;
                offset += run.Text.Length + 2;
            }
            return 1;
        }

        /// <summary>The index in the plain text of the character at a symbol offset.</summary>
        internal int CharacterIndex(int offset)
        {
            int symbols = 0, characters = 0;
            foreach (var run in Inlines.OfType<Run>())
            {
                int start = symbols + 1;
                if (offset <= start + run.Text.Length)
                    return characters + Math.Clamp(offset - start, 0, run.Text.Length);
                symbols = start + run.Text.Length + 1;
                characters += run.Text.Length;
            }
            return characters;
        }

        string TextBetween(int from, int to)
        {
            string text = string.Concat(Inlines.OfType<Run>().Select(run => run.Text));
            int start = CharacterIndex(from), end = CharacterIndex(to);
            return end > start ? text[start..end] : "";
        }

        internal Rect CharacterRect(int offset)
        {
            int perLine = ActualWidth >= CharacterWidth ? (int)(ActualWidth / CharacterWidth) : int.MaxValue;
            int index = CharacterIndex(offset);
            return new Rect(index % perLine * CharacterWidth, index / perLine * LineHeight, 0, LineHeight);
        }
    }

    /// <summary>
    /// Stand-in only: the browser behind a WebView2, which the host plugs in through
    /// WebView2.Engine. It raises the control's events (RaiseNavigationStarting,
    /// RaiseNavigationCompleted, CoreWebView2.RaiseWebResourceRequested) on the UI thread.
    /// </summary>
    public interface IWebView2Engine
    {
        /// <summary>Opens the browser page; returns the browser's version.</summary>
        Task<string> StartAsync(WebView2 control);
        Task NavigateAsync(string uri);
        Task NavigateToStringAsync(string html);
        /// <summary>The script's result JSON-encoded ("null" when undefined, unencodable or thrown).</summary>
        Task<string> ExecuteScriptAsync(string script);
        Task ReloadAsync();
        Task GoBackAsync();
        bool CanGoBack { get; }
        void Close();
    }

    /// <summary>
    /// The WinUI WebView2 control. Its core starts on first use (EnsureCoreWebView2Async, Source,
    /// NavigateToString, ExecuteScriptAsync) through the engine the host plugs in; with none it
    /// fails to initialize, as without the WebView2 Runtime.
    /// </summary>
    public class WebView2 : FrameworkElement
    {
        Task? initialization;
        Uri? source;

        /// <summary>Stand-in only: makes the browser engine for a control (set by the host).</summary>
        public static Func<WebView2, IWebView2Engine>? Engine { get; set; }

        /// <summary>Stand-in only: this control's engine, from the start of its core on.</summary>
        public IWebView2Engine? BrowserEngine { get; private set; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public bool CanGoBack => BrowserEngine?.CanGoBack ?? false;

        public Uri? Source
        {
            get => source;
            set
            {
                source = value;
                if (value is not null) _ = Run(engine => engine.NavigateAsync(value.OriginalString));
            }
        }

        public event TypedEventHandler<WebView2, CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;
        public event TypedEventHandler<WebView2, CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event TypedEventHandler<WebView2, CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async() => initialization ??= InitializeAsync();

        async Task InitializeAsync()
        {
            CoreWebView2? core = null;
            Exception? error = null;
            try
            {
                var engine = BrowserEngine = Engine?.Invoke(this) ?? throw new InvalidOperationException("No WebView2 runtime is installed.");
                var version = await engine.StartAsync(this);
                core = new CoreWebView2(new CoreWebView2Environment(version));
            }
            catch (Exception exception)
            {
                error = exception;
            }
            CoreWebView2 = core;
            CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs(error));
            if (error is not null) throw error;
        }

        async Task Run(Func<IWebView2Engine, Task> work)
        {
            await EnsureCoreWebView2Async();
            if (BrowserEngine is { } engine) await work(engine);
        }

        async Task<string> Run(Func<IWebView2Engine, Task<string>> work)
        {
            await EnsureCoreWebView2Async();
            return BrowserEngine is { } engine ? await work(engine) : throw new ObjectDisposedException(nameof(WebView2));
        }

        public void NavigateToString(string htmlContent) => _ = Run(engine => engine.NavigateToStringAsync(htmlContent));

        public IAsyncOperation<string> ExecuteScriptAsync(string javascriptCode) =>
            new TaskAsyncOperation<string>(Run(engine => engine.ExecuteScriptAsync(javascriptCode)));

        public void Reload() => _ = Run(engine => engine.ReloadAsync());

        public void GoBack() => _ = Run(engine => engine.GoBackAsync());

        /// <summary>Ends the browser page; the control stays without a core.</summary>
        public void Close()
        {
            BrowserEngine?.Close();
            BrowserEngine = null;
            CoreWebView2 = null;
        }

        /// <summary>Stand-in only: a navigation of the page begins; returns whether a handler cancelled it.</summary>
        public bool RaiseNavigationStarting(string uri, bool userInitiated)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, args);
            return args.Cancel;
        }

        /// <summary>Stand-in only: the page's navigation to uri ended; a successful one becomes the Source.</summary>
        public void RaiseNavigationCompleted(string uri, bool success, CoreWebView2WebErrorStatus status)
        {
            if (success && System.Uri.TryCreate(uri, UriKind.Absolute, out var loaded)) source = loaded;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));
        }
    }
}

namespace Microsoft.UI.Xaml.Documents
{
    using System.Collections.ObjectModel;
    using Microsoft.UI.Xaml.Controls;

    public enum LogicalDirection
    {
        Backward = 0,
        Forward = 1,
    }

    public sealed class TextPointer
    {
        readonly TextBlock? owner;

        internal TextPointer(TextBlock? owner, int offset)
        {
            this.owner = owner;
            Offset = offset;
        }

        public int Offset { get; }

        public TextPointer GetPositionAtOffset(int offset, LogicalDirection direction) => new(owner, Offset + offset);

        public global::Windows.Foundation.Rect GetCharacterRect(LogicalDirection direction) =>
            owner?.CharacterRect(direction == LogicalDirection.Backward ? Offset - 1 : Offset)
            ?? new global::Windows.Foundation.Rect(0, 0, 0, TextBlock.LineHeight);
    }

    public abstract class Inline : DependencyObject
    {
        internal TextBlock? Owner { get; set; }
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; } = "";
        public TextPointer ContentStart => new(Owner, Owner?.RunStart(this) ?? 1);
        public TextPointer ContentEnd => new(Owner, (Owner?.RunStart(this) ?? 1) + Text.Length);
    }

    public sealed class InlineCollection : Collection<Inline>
    {
        readonly TextBlock owner;

        internal InlineCollection(TextBlock owner) => this.owner = owner;

        protected override void InsertItem(int index, Inline item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
            owner.ContentChanged();
        }

        protected override void SetItem(int index, Inline item)
        {
            this[index].Owner = null;
            item.Owner = owner;
            base.SetItem(index, item);
            owner.ContentChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            owner.ContentChanged();
        }

        protected override void ClearItems()
        {
            foreach (var item in this) item.Owner = null;
            base.ClearItems();
            owner.ContentChanged();
        }
    }
}
