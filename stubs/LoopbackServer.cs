// Shared by the server stand-ins (stubs/VoiceServer, stubs/SupportServer), compiled into each: an
// HTTP listener on 127.0.0.1 that hands every request to the server on a task of its own, answers
// 500 when the server fails, and logs one line per request.
using System.Net;
using System.Net.Sockets;

namespace Leggio.Stubs;

public abstract class LoopbackServer(Action<string>? log) : IDisposable
{
    readonly HttpListener listener = new();
    Task loop = Task.CompletedTask;
    protected readonly Action<string> Log = log ?? (_ => { });

    /// <summary>Base address, e.g. http://127.0.0.1:8787/ (what the app's LEGGIO_*_SERVER takes).</summary>
    public Uri Address { get; private set; } = null!;

    /// <summary>Starts listening, once the server is ready for requests; 0 picks a free port.</summary>
    protected void Start(int port)
    {
        if (port == 0) port = FreePort();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        loop = Task.Run(AcceptAsync);
    }

    /// <summary>A port nothing listens on at the time of asking.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        int status = 500;
        string note = "";
        try
        {
            (status, note) = await RespondAsync(request, response);
        }
        catch (Exception error) when (error is IOException or HttpListenerException or ObjectDisposedException)
        {
            // The client went away (or a served folder changed underneath); nothing more to send.
            status = 499;
        }
        catch (Exception error)
        {
            Log($"error {error.GetType().Name}: {error.Message}");
            try { status = Reply(response, 500); } catch (Exception) { }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
            Log($"{DateTime.Now:HH:mm:ss.fff} {request.HttpMethod} {request.Url?.PathAndQuery} {status} {note}".TrimEnd());
        }
    }

    /// <summary>Answers one request: the status sent, and a note for the log line.</summary>
    protected abstract Task<(int Status, string Note)> RespondAsync(HttpListenerRequest request, HttpListenerResponse response);

    /// <summary>An empty answer with this status.</summary>
    protected static int Reply(HttpListenerResponse response, int status)
    {
        response.StatusCode = status;
        response.ContentLength64 = 0;
        return status;
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        try { loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
