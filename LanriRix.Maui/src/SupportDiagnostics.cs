/*
 * Supplies device metadata for support log headers and sends support reports through one
 * SupportReportSender built over a shared HttpClient. The sender gets callbacks to capture the log
 * up to a limit, to acknowledge what was sent, and to read the metadata. The metadata is built
 * lazily as a JSON string, once under a lock, and holds a device identifier that persists across
 * runs.
 */
namespace LanriRix.Maui;

using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

public static class SupportDiagnostics
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(90) };
    static readonly object metadataGate = new();
    static string? cachedMetadata;
    /// <summary>
    /// The endpoint is LEGGIO_SUPPORT_SERVER with trailing slashes removed plus "/support", so
    /// "host/" gives "host/support"; an unset or empty variable uses the built-in default.
    /// </summary>
    static readonly SupportReportSender sender = new(
        http,
        new(Environment.GetEnvironmentVariable("LEGGIO_SUPPORT_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') + "/support" : "https://support-worker.example/support"),
        limit => PlaybackLog.CaptureSupport(limit).File,
        snapshot => PlaybackLog.AcknowledgeSupport(new(snapshot)),
        () => Metadata);

    static string Metadata
    {
        // The lock makes concurrent first callers share one CreateMetadata run; if it throws,
        // nothing is cached and the next read tries again.
        get { lock (metadataGate) return cachedMetadata ??= CreateMetadata(); }
    }

    public static string Header()
    {
        // Header never throws: a metadata failure yields device=unknown together with the
        // described error.
        try { return $"{DateTimeOffset.Now:O} event=log.header device={Metadata}"; }
        catch (Exception exception) { return $"{DateTimeOffset.Now:O} event=log.header device=unknown metadataError={ExceptionDiagnostic.Describe(exception)}"; }
    }

    static string CreateMetadata()
    {
        var directory = Path.Combine(FileSystem.AppDataDirectory, "support");
        Directory.CreateDirectory(directory);
        var identifierFile = Path.Combine(directory, "device-id");
        var saved = File.Exists(identifierFile) ? File.ReadAllText(identifierFile).Trim() : "";
        // A missing file, or text that isn't a GUID in "D" format, is replaced with a new GUID
        // that is written back.
        if (!Guid.TryParseExact(saved, "D", out var identifier))
        {
            identifier = Guid.NewGuid();
            saved = identifier.ToString("D");
            File.WriteAllText(identifierFile, saved);
        }
        var errors = new System.Collections.Generic.List<string>();
        // Read turns a null or a throwing property into "unknown" and records each exception for
        // the metadataErrors array.
        string Read(Func<string> get)
        {
            try { return get() ?? "unknown"; }
            catch (Exception exception) { errors.Add(ExceptionDiagnostic.Describe(exception)); return "unknown"; }
        }
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("deviceId", saved);
        writer.WriteString("manufacturer", Read(() => DeviceInfo.Current.Manufacturer));
        writer.WriteString("model", Read(() => DeviceInfo.Current.Model));
        writer.WriteString("os", Read(() => DeviceInfo.Current.Platform.ToString()));
        writer.WriteString("osVersion", Read(() => DeviceInfo.Current.VersionString));
        writer.WriteString("architecture", Read(() => RuntimeInformation.ProcessArchitecture.ToString()));
        writer.WriteNumber("logicalCpu", Environment.ProcessorCount);
        writer.WriteString("appVersion", Read(() => AppInfo.Current.VersionString));
        writer.WriteString("appBuild", Read(() => AppInfo.Current.BuildString));
        writer.WriteStartArray("metadataErrors");
        foreach (var error in errors) writer.WriteStringValue(error);
        writer.WriteEndArray();
        writer.WriteEndObject();
        // Utf8JsonWriter buffers its output, so it is flushed before the stream's bytes are read.
        writer.Flush();
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static Task SendAsync(string comment) => sender.SendAsync(comment);
}
