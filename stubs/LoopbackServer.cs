// Shared by the server stand-ins (stubs/VoiceServer, stubs/SupportServer), compiled into each: an
// HTTP listener on 127.0.0.1 that hands every request to the server on a task of its own.
using System.Net;
using System.Net.Sockets;

namespace Leggio.Stubs;

public abstract class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    Task loop = Task.CompletedTask;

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

    protected abstract Task HandleAsync(HttpListenerContext context);

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        try { loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
