/*
 * Caches small cloud JSON payloads in memory and as files in one directory, keyed by path and
 * tagged with the provider revision they were read at. A read with a known revision is served from
 * memory or disk when the revision matches. Otherwise it starts or joins an in-flight download,
 * which stores its result on completion only if the path's epoch is unchanged. Invalidate raises
 * that epoch and drops both layers. One lock guards all shared maps.
 */
using System.IO;
using System.Text.Json;

namespace LanriRix.Maui;

// Caches small cloud JSON files by provider revision, sharing one in-flight download between callers.
sealed class CloudJsonReadCache(string directory)
{
    private string directory = directory;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> memory = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one in-flight download per path, tagged with the requested revision (or "unknown") and
    /// the epoch in which it started.
    /// </summary>
    private readonly Dictionary<string, (string Revision, long Epoch, Task<byte[]> Download)> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds a per-path counter raised by Invalidate; a path with no entry counts as epoch 0.
    /// </summary>
    private readonly Dictionary<string, long> epochs = new(StringComparer.Ordinal);

    private string FileName(string path)
    {
        // Each path maps to one file whose name depends only on the hash of the path's UTF-8
        // bytes.
        return Path.Combine(directory, CloudLibrary.Hash(System.Text.Encoding.UTF8.GetBytes(path)) + ".json");
    }

    // Limits caching to position, annotation and top-level metadata JSON files.
    internal static bool Supports(string path)
    {
        return path.EndsWith(".json", StringComparison.Ordinal)
            && (path.StartsWith("Library/Positions/", StringComparison.Ordinal)
                || path.StartsWith("Library/Annotations/", StringComparison.Ordinal)
                || (path.StartsWith("Library/Metadata/", StringComparison.Ordinal)
                    && !path["Library/Metadata/".Length..].Contains('/')));
    }

    public Task<byte[]> ReadAsync(string path, string? revision,
        Func<Task<byte[]>> read, CancellationToken ct)
    {
        Task<byte[]> task;
        lock (gate)
        {
            long epoch = epochs.GetValueOrDefault(path);
            Entry? cached = null;
            // A null revision skips both cache layers; otherwise a memory miss falls back to the
            // disk file.
            if (revision != null && !memory.TryGetValue(path, out cached))
            {
                try
                {
                    if (File.Exists(FileName(path)))
                        cached = JsonSerializer.Deserialize<Entry>(
                            File.ReadAllBytes(FileName(path)));
                    // A disk entry missing either field is discarded; a complete one is kept in
                    // memory even if its revision is stale, because the comparison below decides
                    // whether it is used.
                    if (cached?.Data != null && cached.Revision != null) memory[path] = cached;
                    else cached = null;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or JsonException)
                {
                    PlaybackLog.WriteException("CloudJsonReadCache.read", error,
                        operation: nameof(ReadAsync));
                }
            }
            if (revision != null && cached?.Revision == revision)
                return Task.FromResult(cached.Data.ToArray()).WaitAsync(ct);
            string providerRevision = revision ?? "unknown";
            // A caller joins a running download from the same epoch when the revisions match or
            // the running one started without a revision; a null-revision caller therefore joins
            // only other "unknown" downloads.
            if (pending.TryGetValue(path, out var active) && active.Epoch == epoch
                && !active.Download.IsCompleted
                && (active.Revision == providerRevision || active.Revision == "unknown"))
            {
                task = active.Download;
            }
            else
            {
                task = Task.Run(async () =>
                {
                    byte[] bytes = await read().ConfigureAwait(false);
                    lock (gate)
                    {
                        // Stores only for a known revision, an unchanged epoch and payloads up to
                        // 2 MiB (2,097,152 bytes); the entry is written to a .tmp sibling and
                        // moved over, so readers never see a partial file.
                        if (revision != null && epochs.GetValueOrDefault(path) == epoch
                            && bytes.Length <= 2 * 1024 * 1024)
                        {
                            var entry = new Entry(revision, bytes.ToArray());
                            memory[path] = entry;
                            try
                            {
                                Directory.CreateDirectory(directory);
                                string temporary = FileName(path) + ".tmp";
                                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(entry));
                                File.Move(temporary, FileName(path), overwrite: true);
                            }
                            catch (Exception ex) when (ex is IOException
                                or UnauthorizedAccessException)
                            {
                                PlaybackLog.WriteException("CloudJsonReadCache.write", ex,
                                    operation: nameof(ReadAsync));
                            }
                        }
                    }
                    return bytes;
                });
                pending[path] = (providerRevision, epoch, task);
                _ = task.ContinueWith(completed =>
                {
                    if (completed.IsFaulted) PlaybackLog.WriteException("CloudJsonReadCache.download",
                        completed.Exception!, operation: nameof(ReadAsync));
                    lock (gate)
                        if (pending.TryGetValue(path, out var p) && p.Download == completed)
                            pending.Remove(path);
                }, TaskScheduler.Default);
            }
        }
        return CopyAsync(task, ct);
    }

    // Gives each awaiting caller an independent buffer while preserving one network round-trip.
    private static async Task<byte[]> CopyAsync(Task<byte[]> task, CancellationToken ct) =>
        (await task.WaitAsync(ct).ConfigureAwait(false)).ToArray();

    // Advances an epoch before deleting, so a download from a previous provider version cannot repopulate either layer.
    public void Invalidate(string path)
    {
        lock (gate)
        {
            // Pending downloads are not cancelled; their stale epoch keeps them from being joined
            // and from storing results.
            epochs[path] = epochs.GetValueOrDefault(path) + 1;
            memory.Remove(path);
            try { File.Delete(FileName(path)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                PlaybackLog.WriteException("CloudJsonReadCache.invalidate", error,
                    operation: nameof(Invalidate));
                // A stale cache file is rejected by its differing provider revision.
            }
        }
    }

    private sealed record Entry(string Revision, byte[] Data);
}
