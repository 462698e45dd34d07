/*
 * Uploads a support report built from a captured log snapshot, device metadata JSON and an
 * optional comment. The snapshot is acknowledged only after the server's receipt echoes the report
 * id and SHA-256 of the exact body sent. A built report is kept in the pending field and resent
 * unchanged when the next call has the same trimmed comment, so a retry keeps its id and hash,
 * while a different comment rebuilds it. A semaphore allows one upload at a time, and an
 * overlapping call fails at once instead of waiting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRix.Maui;

public sealed class SupportReportSender
{
    /// <summary>
    /// Byte limit handed to capture for the log snapshot, 8 MiB.
    /// </summary>
    const int MaximumLogBytes = 8 * 1024 * 1024;
    readonly HttpClient http;
    readonly Uri endpoint;
    readonly Func<long, SupportLogFile.Snapshot> capture;
    readonly Action<SupportLogFile.Snapshot> acknowledge;
    readonly Func<string> metadata;
    readonly SemaphoreSlim sending = new(1, 1);
    PendingReport? pending;

    public SupportReportSender(HttpClient http, Uri endpoint,
        Func<long, SupportLogFile.Snapshot> capture,
        Action<SupportLogFile.Snapshot> acknowledge,
        Func<string> metadata)
    {
        this.http = http;
        this.endpoint = endpoint;
        this.capture = capture;
        this.acknowledge = acknowledge;
        this.metadata = metadata;
    }

    public async Task SendAsync(string? comment)
    {
        // A zero timeout makes WaitAsync return false at once while another upload holds the slot.
        // The throw sits before the try, so Release runs only after a successful acquire.
        if (!await sending.WaitAsync(0))
            throw new InvalidOperationException("Support upload already running.");
        try
        {
            string text = string.IsNullOrWhiteSpace(comment) ? "" : comment.Trim();
            if (text.Length > 4000)
                throw new ArgumentException("Support comment exceeds limit.");
            // Null and whitespace comments both become "", so a failed send with "crash" followed
            // by another "crash" posts the same bytes again.
            if (pending == null || pending.Comment != text)
            {
                SupportLogFile.Snapshot snapshot = capture(MaximumLogBytes);
                string id = Guid.NewGuid().ToString("D");
                string log = Encoding.UTF8.GetString(snapshot.Bytes);
                // The comment is appended as an extra log line with its text JSON-escaped.
                if (text.Length > 0)
                    log += $"\n{DateTimeOffset.Now:O} event=support.comment text=" +
                        $"\"{JsonEncodedText.Encode(text)}\"\n";
                using JsonDocument device = JsonDocument.Parse(metadata());
                using MemoryStream stream = new();
                using (Utf8JsonWriter json = new(stream))
                {
                    json.WriteStartObject();
                    json.WriteNumber("schemaVersion", 1);
                    json.WriteString("reportId", id);
                    json.WriteString("capturedAt", DateTimeOffset.UtcNow);
                    json.WritePropertyName("device");
                    device.RootElement.WriteTo(json);
                    json.WriteString("log", log);
                    json.WriteEndObject();
                }
                byte[] body = stream.ToArray();
                // The 12 MiB cap on the serialized body throws before pending is set, so nothing
                // is acknowledged and the next call rebuilds.
                if (body.Length > 12 * 1024 * 1024)
                    throw new IOException("Serialized support report exceeds upload " +
                        "limit; original log retained.");
                // Lowercase hex, compared later with the receipt's sha256 string.
                string hash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
                pending = new(id, hash, body, text, snapshot);
            }
            PendingReport report = pending!;
            using ByteArrayContent payload = new(report.Body);
            payload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using HttpResponseMessage response = await http.PostAsync(endpoint, payload);
            // These statuses discard the pending report so the next call captures a fresh snapshot
            // and id. Other failures, such as 5xx, keep it for an identical resend.
            // EnsureSuccessStatusCode still throws afterwards.
            if (response.StatusCode is HttpStatusCode.BadRequest
                or HttpStatusCode.UnsupportedMediaType
                or HttpStatusCode.RequestEntityTooLarge
                or HttpStatusCode.Conflict)
                pending = null;
            response.EnsureSuccessStatusCode();
            using JsonDocument receipt = JsonDocument.Parse(await response.Content
                .ReadAsStringAsync());
            JsonElement root = receipt.RootElement;
            // GetProperty throws if a field is absent. On any mismatch, pending is kept.
            if (!root.GetProperty("stored").GetBoolean() ||
                root.GetProperty("reportId").GetString() != report.Id ||
                root.GetProperty("sha256").GetString() != report.Hash)
                throw new IOException("Support receipt does not match the uploaded log.");
            // Acknowledge runs before pending is cleared, so if it throws, the same report is
            // resent next time.
            acknowledge(report.Snapshot);
            pending = null;
        }
        finally { sending.Release(); }
    }

    sealed record PendingReport(string Id, string Hash, byte[] Body, string Comment,
        SupportLogFile.Snapshot Snapshot);
}
