// Stands in for the voice catalog server that VoiceCatalogStore.Server names: a plain HTTP server on
// 127.0.0.1 that serves, from one folder, the catalog (GET voices/ios/index.json?engines=...&
// channelVersion=N, with an ETag and 304 for a matching If-None-Match) and the files under
// voices/models/ (voice archives, shared model packages, weights), byte for byte. Files are read on
// every request, so a folder rebuilt while the server runs is served at once.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Leggio.VoiceServer;

public sealed class VoiceCatalogServer : Leggio.Stubs.LoopbackServer
{
    public const string CatalogPath = "voices/ios/index.json";
    public const string ModelsPath = "voices/models/";

    readonly string root;
    readonly long bytesPerSecond;

    /// <param name="port">0 picks a free port.</param>
    /// <param name="bytesPerSecond">0 serves at full speed; otherwise files are sent at that pace.</param>
    public VoiceCatalogServer(string root, int port = 0, long bytesPerSecond = 0, Action<string>? log = null) : base(log)
    {
        this.root = Path.GetFullPath(root);
        this.bytesPerSecond = bytesPerSecond;
        Start(port);
    }

    protected override async Task<(int Status, string Note)> RespondAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        int status;
        long sent = 0;
        string path = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
        bool head = request.HttpMethod == "HEAD";
        if (request.HttpMethod is not ("GET" or "HEAD"))
            status = Reply(response, 405);
        else if (path == CatalogPath)
            (status, sent) = await CatalogAsync(request, response, head);
        else if (path.StartsWith(ModelsPath, StringComparison.Ordinal) && File(path) is { } file)
            (status, sent) = await FileAsync(file, response, head);
        else
            status = Reply(response, 404);
        return (status, $"{sent} if-none-match={request.Headers["If-None-Match"] ?? "-"}");
    }

    /// <summary>A file under the models folder, or null when the path leaves it or names nothing.</summary>
    string? File(string path)
    {
        if (path.Contains("..", StringComparison.Ordinal) || path.Contains('\\')) return null;
        string models = Path.GetFullPath(Path.Combine(root, ModelsPath));
        string full = Path.GetFullPath(Path.Combine(root, path));
        return full.StartsWith(models, StringComparison.Ordinal) && System.IO.File.Exists(full) ? full : null;
    }

    async Task<(int, long)> CatalogAsync(HttpListenerRequest request, HttpListenerResponse response, bool head)
    {
        string file = Path.Combine(root, CatalogPath);
        if (!System.IO.File.Exists(file)) return (Reply(response, 404), 0);
        byte[] body = Filter(await System.IO.File.ReadAllBytesAsync(file), request.QueryString["engines"], request.QueryString["channelVersion"]);
        string etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..32] + "\"";
        response.Headers["ETag"] = etag;
        response.Headers["Cache-Control"] = "no-cache";
        if (Matches(request.Headers["If-None-Match"], etag))
        {
            response.StatusCode = 304;
            return (304, 0);
        }
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        if (!head) await response.OutputStream.WriteAsync(body);
        return (200, head ? 0 : body.Length);
    }

    static bool Matches(string? header, string etag)
    {
        if (string.IsNullOrWhiteSpace(header)) return false;
        foreach (string candidate in header.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (candidate == "*" || candidate == etag || candidate == "W/" + etag) return true;
        return false;
    }

    /// <summary>
    /// Leaves out voices of engines the client did not ask for and of channels newer than the
    /// client's; the stored bytes are served unchanged when nothing is left out.
    /// </summary>
    static byte[] Filter(byte[] catalog, string? engines, string? channel)
    {
        HashSet<string>? wanted = string.IsNullOrEmpty(engines) ? null : engines.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        int? channelVersion = int.TryParse(channel, out int value) ? value : null;
        if (wanted is null && channelVersion is null) return catalog;
        JsonNode? document;
        try { document = JsonNode.Parse(catalog); }
        catch (JsonException) { return catalog; }
        if (document?["voices"] is not JsonArray voices) return catalog;
        var kept = voices.Where(voice =>
            (wanted is null || wanted.Contains(voice?["engine"]?.GetValue<string>() ?? "piper")) &&
            (channelVersion is null || (voice?["channelVersion"]?.GetValue<int>() ?? 1) <= channelVersion)).ToList();
        if (kept.Count == voices.Count) return catalog;
        document["voices"] = new JsonArray(kept.Select(voice => voice?.DeepClone()).ToArray());
        return JsonSerializer.SerializeToUtf8Bytes(document, new JsonSerializerOptions { WriteIndented = true });
    }

    async Task<(int, long)> FileAsync(string file, HttpListenerResponse response, bool head)
    {
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        response.StatusCode = 200;
        response.ContentType = file.EndsWith(".zip", StringComparison.Ordinal) ? "application/zip"
            : file.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
        response.ContentLength64 = input.Length;
        if (head) return (200, 0);
        var buffer = new byte[bytesPerSecond is > 0 and < 81920 ? Math.Max(1024, bytesPerSecond / 10) : 81920];
        long sent = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            if (bytesPerSecond > 0)
            {
                var due = TimeSpan.FromSeconds((double)sent / bytesPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero) await Task.Delay(due);
            }
        }
        return (200, sent);
    }


}
