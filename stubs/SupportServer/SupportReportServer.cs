// Stands in for the support endpoint that SupportDiagnostics names: a plain HTTP server on 127.0.0.1
// taking what SupportReportSender posts (POST support, Content-Type application/json, a body
// {schemaVersion: 1, reportId, capturedAt, device: {...}, log}) and keeping each report, byte for byte,
// as <root>/<reportId>.json. Its receipt is what the sender checks before it releases the log:
// 200 {"stored": true, "reportId": ..., "sha256": <lowercase hex SHA-256 of the body received>}.
// A resent report (same id, same bytes) is acknowledged again; the same id with other bytes is 409,
// a body that is not such a report 400, another media type 415, more than 12 MiB 413.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Leggio.SupportServer;

public sealed class SupportReportServer : Leggio.Stubs.LoopbackServer
{
    public const string ReportPath = "support";
    const int MaximumBodyBytes = 12 * 1024 * 1024;

    readonly object storing = new();

    /// <summary>The folder the reports are kept in.</summary>
    public string Root { get; }

    /// <summary>When set, every report is answered with this status and kept nowhere.</summary>
    public int? Refuse { get; set; }

    /// <param name="port">0 picks a free port.</param>
    public SupportReportServer(string root, int port = 0, Action<string>? log = null) : base(log)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        Start(port);
    }

    protected override async Task<(int Status, string Note)> RespondAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        int status;
        string note = "";
        string path = request.Url!.AbsolutePath.Trim('/');
        if (path != ReportPath)
            status = Reply(response, 404);
        else if (request.HttpMethod != "POST")
        {
            response.Headers["Allow"] = "POST";
            status = Reply(response, 405);
        }
        else if (Refuse is { } refused)
            status = Reply(response, refused);
        else if (!IsJson(request.ContentType))
            status = Reply(response, 415);
        else if (await ReadAsync(request) is not { } body)
            status = Reply(response, 413);
        else
            (status, note) = await StoreAsync(body, response);
        return (status, note);
    }

    static bool IsJson(string? contentType) =>
        contentType is not null && contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The request body, or null when it is larger than a report may be.</summary>
    static async Task<byte[]?> ReadAsync(HttpListenerRequest request)
    {
        if (request.ContentLength64 > MaximumBodyBytes) return null;
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await request.InputStream.ReadAsync(buffer)) > 0)
        {
            if (body.Length + read > MaximumBodyBytes) return null;
            body.Write(buffer, 0, read);
        }
        return body.ToArray();
    }

    async Task<(int, string)> StoreAsync(byte[] body, HttpListenerResponse response)
    {
        if (ReportId(body) is not { } id) return (Reply(response, 400), "not a support report");
        string hash = Convert.ToHexStringLower(SHA256.HashData(body));
        string file = Path.Combine(Root, id + ".json");
        string note = $"kept {file} ({body.Length} bytes)";
        lock (storing)
        {
            if (File.Exists(file))
            {
                // A retry sends the very same bytes under the same id; anything else under that id
                // is a conflict.
                if (Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))) != hash)
                    return (Reply(response, 409), $"report {id} already kept with other content");
                note = $"resent {file}, already kept";
            }
            else
            {
                string partial = file + ".partial";
                File.WriteAllBytes(partial, body);
                File.Move(partial, file);
            }
        }
        byte[] receipt = JsonSerializer.SerializeToUtf8Bytes(new { stored = true, reportId = id, sha256 = hash });
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = receipt.Length;
        await response.OutputStream.WriteAsync(receipt);
        return (200, note);
    }

    /// <summary>The report's id when the body is a report as the app writes it, else null.</summary>
    static string? ReportId(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            bool valid = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("schemaVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.GetInt32() == 1
                && root.TryGetProperty("reportId", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParseExact(id.GetString(), "D", out _)
                && root.TryGetProperty("capturedAt", out var captured) && captured.ValueKind == JsonValueKind.String && captured.TryGetDateTimeOffset(out _)
                && root.TryGetProperty("device", out var device) && device.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("log", out var text) && text.ValueKind == JsonValueKind.String;
            return valid ? root.GetProperty("reportId").GetString() : null;
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }


}
