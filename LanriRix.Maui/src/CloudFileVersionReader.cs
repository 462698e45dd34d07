/*
 * Reads a cloud file's current bytes and, when that read or its validation fails with an I/O,
 * access, JSON or invalid-data error, tries the file's older versions newest first and returns the
 * first one that validates. ReadAsync awaits the current download, then passes its result or
 * captured failure to Read, so both entry points share one fallback loop. Validate is a validator
 * a caller can pass in.
 */
using System.IO;
using System.Text.Json;

namespace LanriRix.Maui;

// Keeps a damaged editable file recoverable by presenting an earlier valid version.
static class CloudFileVersionReader
{
    /// <summary>
    /// Read runs only when the fallback reaches this version; Index breaks ties between versions
    /// with the same Modified time or with none.
    /// </summary>
    internal sealed record Older(int Index, DateTimeOffset? Modified, Func<byte[]> Read);
    /// <summary>
    /// Current is true only for the live payload, which always carries Index -1 and no Modified
    /// time.
    /// </summary>
    internal sealed record Result(byte[] Bytes, bool Current, int Index, DateTimeOffset? Modified);

    internal static async Task<Result> ReadAsync(
        Func<Task<byte[]>> current,
        Func<IEnumerable<Older>> history,
        Action<byte[]> validate,
        CancellationToken ct)
    {
        byte[]? bytes = null;
        Exception? failure = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            bytes = await current();
        }
        catch (Exception error) when (Recoverable(error))
        {
            PlaybackLog.WriteException("CloudFileVersionReader.caught", error, operation: nameof(ReadAsync));
            failure = error;
        }
        // Rethrowing the stored failure inside the delegate sends a failed download into Read's
        // fallback the same way as a failed synchronous read of the current source.
        return Read(() => failure == null ? bytes! : throw failure, history, validate, ct);
    }

    internal static Result Read(
        Func<byte[]> current,
        Func<IEnumerable<Older>> history,
        Action<byte[]> validate,
        CancellationToken ct)
    {
        // Checks cancellation at both side effects, so a caller cannot receive work completed after its caller left.
        byte[] ReadValid(Func<byte[]> read)
        {
            ct.ThrowIfCancellationRequested();
            byte[] bytes = read();
            validate(bytes);
            ct.ThrowIfCancellationRequested();
            return bytes;
        }
        try
        {
            return new Result(ReadValid(current), Current: true, Index: -1, Modified: null);
        }
        // A missing or damaged current payload falls back to older versions.
        catch (Exception primary) when (Recoverable(primary))
        {
            PlaybackLog.WriteException("CloudFileVersionReader.caught", primary, operation: nameof(Read));
            ct.ThrowIfCancellationRequested();
            // Newest first: a missing Modified sorts as MinValue, so undated versions come last,
            // ordered by ascending Index.
            foreach (Older version in history().OrderByDescending(v => v.Modified ?? DateTimeOffset.MinValue).ThenBy(v => v.Index))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return new Result(
                        ReadValid(version.Read),
                        Current: false,
                        version.Index,
                        version.Modified);
                }
                // Tries the next older version until one of the finite set has a valid content payload.
                catch (Exception error) when (Recoverable(error))
                {
                    PlaybackLog.WriteException("CloudFileVersionReader.caught", error, operation: nameof(Read));
                }
            }
            // When every older version fails, or there are none, this rethrows the current
            // payload's error rather than the last older version's; cancellation is not
            // recoverable and escapes at once.
            throw;
        }
    }

    internal static void Validate(string relativePath, byte[] bytes)
    {
        if (relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException(UiText.InvalidBookData);
        }
        if (relativePath.StartsWith("Library/Documents/", StringComparison.Ordinal)
            || relativePath.StartsWith("Library/Metadata/Content/", StringComparison.Ordinal))
        {
            string filename = Path.GetFileNameWithoutExtension(relativePath);
            // Only names that are exactly 64 hex characters are compared with the content hash,
            // case-insensitively; other names skip this check.
            if (filename.Length == 64 && filename.All(Uri.IsHexDigit)
                && !string.Equals(CloudLibrary.Hash(bytes), filename, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(UiText.DocumentInvalid);
        }
    }

    private static bool Recoverable(Exception error)
    {
        return error is IOException or InvalidDataException or JsonException or UnauthorizedAccessException;
    }
}
