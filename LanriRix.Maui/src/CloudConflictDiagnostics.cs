using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LanriRix.Maui;

// Reduces cloud conflict state to content hashes and fixed-shape locations.
static class CloudConflictDiagnostics
{
    // Treats an oversized conflicting position as unreadable.
    internal const int MaximumPositionBytes = 64 * 1024;

    /// <summary>
    /// Returns one semicolon-separated line; raw device and book identifiers appear only as hashes.
    /// </summary>
    internal static string DescribePosition(byte[] bytes, string localDeviceId)
    {
        // A conflicting position can be large but is never needed in full to explain its outcome.
        if (bytes.Length > MaximumPositionBytes) return "positionState=too-large";
        // Hashes before decoding, so even undecodable content stays comparable across devices.
        string hash = CloudLibrary.Hash(bytes);
        try
        {
            // Keeps the diagnostic on the real position decoder while sharing no reader state with it.
            ReadingPositionSyncRecord record = ReadingPositionSyncCoordinator.Deserialize(
                System.Text.Encoding.UTF8.GetString(bytes));
            // Hashing keeps device identity comparable between reports without exposing the raw
            // value.
            string deviceId = record.DeviceId == null
                ? "none"
                : CloudLibrary.Hash(System.Text.Encoding.UTF8.GetBytes(record.DeviceId));
            // A foreign, malformed, or sensitively named parent changes only the opaque derived identifier.
            string syncBookId = record.SyncBookId == null
                ? "none"
                : CloudLibrary.Hash(System.Text.Encoding.UTF8.GetBytes(record.SyncBookId));
            // Any kind outside the two named ones reports "unknown" instead of failing the
            // diagnostic.
            string eventKind = record.EventKind switch
            {
                ReadingPositionEventKind.Migration => "migration",
                ReadingPositionEventKind.ReadingAction => "reading-action",
                _ => "unknown",
            };
            // Invariant formatting keeps numbers and the round-trip timestamp identical on every
            // device locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"positionState=parsed;contentHash={hash};schema={record.SchemaVersion};" +
                $"positionBookKey={syncBookId};positionDeviceKey={deviceId};" +
                $"ownDevice={localDeviceId.Length > 0 && record.DeviceId == localDeviceId};" +
                $"recordTime={record.Timestamp:O};revision={record.Revision};kind={eventKind};" +
                $"positionParagraph={record.GlobalParagraphIndex};" +
                $"sentence={record.SentenceIndex?.ToString(CultureInfo.InvariantCulture) ?? "none"};" +
                $"progress={record.ProgressPercent?.ToString(CultureInfo.InvariantCulture) ?? "none"}");
        }
        // A malformed or invalid position still reports its content hash.
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            // Logs with no message, so the exception type alone identifies the failure.
            PlaybackLog.WriteException("CloudConflictDiagnostics.caught", error, 0, -1, message: null, operation: nameof(DescribePosition));
            return "positionState=invalid;contentHash=" + hash + ";positionError=" + error.GetType().Name;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive match: "Library/Positions/x.JSON" is not a position.
    /// </summary>
    internal static bool IsPosition(string relativePath)
    {
        return relativePath.StartsWith("Library/Positions/", StringComparison.Ordinal)
               && relativePath.EndsWith(".json", StringComparison.Ordinal);
    }
    internal static string FileReference(string relativePath)
    {
        // Only the library's fixed-shape position artifact is safe to name directly.
        string[] components = relativePath.Split('/');
        // Four components means "Library/Positions/<folder>/<name>.json"; deeper or shallower
        // paths are hashed.
        if (IsPosition(relativePath) && components.Length == 4
            && Safe(components[2]) && Safe(Path.GetFileNameWithoutExtension(components[3])))
        {
            return "file=" + relativePath + ";fileKind=position";
        }
        // Any other path is reduced to its hash, so unexpected names never reach the log.
        return "fileKey=" + CloudLibrary.Hash(System.Text.Encoding.UTF8.GetBytes(relativePath)) + ";fileKind=other";
    }

    private static bool Safe(string value)
    {
        // Allows 1 to 160 ASCII letters, digits, '-' or '_'; an empty component is rejected.
        return value.Length is > 0 and <= 160 && value.All(
            c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }
}
