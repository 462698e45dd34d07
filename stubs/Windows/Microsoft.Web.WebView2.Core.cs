// Stand-in for the Windows platform API (Microsoft.Web.WebView2.Core), which does not exist off Windows.
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The browser core of a WebView2, created when the control's engine has started; the engine
    /// passes the page's requests in through RaiseWebResourceRequested.
    /// </summary>
    public class CoreWebView2
    {
        readonly List<Regex> filters = [];

        /// <summary>Stand-in: the control creates the core when its engine has started.</summary>
        public CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }

        public event TypedEventHandler<CoreWebView2, CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>A filter URI may hold * wildcards; only All is a context here.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$";
            lock (filters) filters.Add(new Regex(pattern, RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Stand-in only: the page requests a URI. A URI matching a filter raises WebResourceRequested
        /// and returns the response the app set (null: the browser loads it itself).
        /// </summary>
        public CoreWebView2WebResourceResponse? RaiseWebResourceRequested(string uri)
        {
            bool matched;
            lock (filters) matched = filters.Any(filter => filter.IsMatch(uri));
            if (!matched) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
            WebResourceRequested?.Invoke(this, args);
            return args.Response;
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>Stand-in: the host names the browser version it drives.</summary>
        public CoreWebView2Environment(string browserVersionString) => BrowserVersionString = browserVersionString;

        public string BrowserVersionString { get; }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(
            IRandomAccessStream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new(Content, StatusCode, ReasonPhrase, new CoreWebView2HttpResponseHeaders(Headers));
    }

    public class CoreWebView2InitializedEventArgs
    {
        internal CoreWebView2InitializedEventArgs(Exception? exception) => Exception = exception;

        public Exception? Exception { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ConnectionAborted = 9,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
    }

    public enum CoreWebView2WebResourceContext
    {
        All = 0,
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(
            IRandomAccessStream content, int statusCode, string reasonPhrase, CoreWebView2HttpResponseHeaders headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public IRandomAccessStream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public CoreWebView2HttpResponseHeaders Headers { get; }
    }

    /// <summary>Headers parsed from the "Name: value" lines given to CreateWebResourceResponse.</summary>
    public class CoreWebView2HttpResponseHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        readonly List<KeyValuePair<string, string>> headers = [];

        internal CoreWebView2HttpResponseHeaders(string text)
        {
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers.Add(new(line[..colon].Trim(), line[(colon + 1)..].Trim()));
            }
        }

        public string GetHeader(string name) =>
            headers.FirstOrDefault(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? "";

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => headers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CoreWebView2WebResourceRequestedEventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
}
