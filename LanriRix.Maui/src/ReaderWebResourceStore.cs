using System.Text;
using System.Text.Json;

namespace LanriRix.Maui;

internal sealed class ReaderWebResourceStore : IDisposable
{
    /// <summary>
    /// TryRead compares the URL's scheme-and-host part to this exact string, so a request from any
    /// other origin is rejected.
    /// </summary>
    internal const string Origin = "https://reader.leggio.invalid";
    internal const string WindowMissing = "window-missing";
    private readonly object gate = new();
    /// <summary>
    /// Operations are keyed by id. Begin caps this at 8 entries, and entries stay here after
    /// completing until Remove or Dispose.
    /// </summary>
    private readonly Dictionary<long, Operation> pending = new();
    private byte[] document = [];
    private bool disposed;
    private long sequence;
    private long transfers;
    private long bytesServed;

    internal string DocumentUrl => Origin + "/index.html";
    internal string DocumentHtml
    {
        get
        {
            lock (gate) return Encoding.UTF8.GetString(document);
        }
    }
    internal object Diagnostics
    {
        get
        {
            lock (gate) return new { transfers, bytesServed, pending = pending.Count };
        }
    }

    internal void SetDocument(string html)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            document = Encoding.UTF8.GetBytes(html);
        }
    }

    internal Operation Begin(ReaderResourcePacket packet)
    {
        // Serialization runs before the lock is taken, so if it throws, no entry or id is used.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(packet);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (pending.Count >= 8) throw new InvalidOperationException("Reader resource queue is full.");
            // Ids start at 1 because of the pre-increment. RunContinuationsAsynchronously keeps
            // awaiting code from running inline while TryRead, Remove or Dispose still hold the
            // lock.
            Operation operation = new(++sequence, data, new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
            pending.Add(operation.Id, operation);
            // This counts every begun operation and is never decremented.
            transfers++;
            return operation;
        }
    }

    internal void Remove(long id)
    {
        lock (gate)
        {
            // TrySetCanceled has no effect if the operation already completed, so removing a
            // finished id only drops it.
            if (pending.Remove(id, out Operation? operation)) operation.Completion.TrySetCanceled();
        }
    }

    /// <summary>
    /// Three URL forms are recognised: /index.html, /data/{id} and /complete/{id} with a fixed
    /// query. Anything else returns false with empty data.
    /// </summary>
    internal bool TryRead(string absoluteUrl, out byte[] data, out string contentType)
    {
        data = [];
        contentType = "application/json";
        if (!Uri.TryCreate(absoluteUrl, UriKind.Absolute, out Uri? uri) ||
            uri.GetLeftPart(UriPartial.Authority) != Origin || uri.Fragment.Length != 0) return false;
        lock (gate)
        {
            if (disposed) return false;
            if (uri.AbsolutePath == "/index.html" && uri.Query.Length == 0)
            {
                data = document;
                contentType = "text/html";
                return true;
            }
            // For example, "/data/5" splits into "", "data" and "5", giving 3 segments.
            // NumberStyles.None accepts digits only, so "-5" or " 5" fail.
            string[] segments = uri.AbsolutePath.Split('/');
            if (segments.Length != 3 || !long.TryParse(segments[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long id) ||
                !pending.TryGetValue(id, out Operation? operation)) return false;
            if (segments[1] == "data" && uri.Query.Length == 0)
            {
                data = operation.Data;
                Interlocked.Increment(ref operation.DataReads);
                bytesServed += data.Length;
                return true;
            }
            if (segments[1] != "complete") return false;
            // Queries must match exactly. Only the first completion sets the result, but later
            // completion requests for the same id still succeed.
            if (uri.Query == "?ok=1&result=true") operation.Completion.TrySetResult("true");
            else if (uri.Query == "?ok=1&result=false") operation.Completion.TrySetResult("false");
            else if (uri.Query == "?ok=1&result=window-missing") operation.Completion.TrySetResult(WindowMissing);
            else if (uri.Query.StartsWith("?ok=0&code=", StringComparison.Ordinal))
            {
                // For example, "?ok=0&code=resource-timeout" yields "resource-timeout". Any code
                // outside the listed set becomes "unknown".
                string code = uri.Query["?ok=0&code=".Length..];
                if (code is not ("resource-status" or "resource-data" or "renderer-error" or
                        "resource-error" or "resource-timeout" or "resource-abort")) code = "unknown";
                operation.Completion.TrySetException(new InvalidDataException("Reader resource operation failed: " + code + "; " + operation.Diagnostic));
            }
            else return false;
            // A completion is answered with an empty JSON object under the default
            // application/json type.
            data = "{}"u8.ToArray();
            return true;
        }
    }

    /// <summary>
    /// After this, TryRead returns false, while SetDocument and Begin throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            document = [];
            foreach (Operation operation in pending.Values) operation.Completion.TrySetCanceled();
            pending.Clear();
        }
    }

    internal sealed record Operation(long Id, byte[] Data, TaskCompletionSource<string> Completion)
    {
        /// <summary>
        /// This is a field rather than a property so it can be passed by reference to Interlocked
        /// and Volatile.
        /// </summary>
        internal int DataReads;
        internal string Diagnostic =>
            $"id={Id};bytes={Data.Length};dataReads={Volatile.Read(in DataReads)};completion={Completion.Task.Status}";
    }
}
