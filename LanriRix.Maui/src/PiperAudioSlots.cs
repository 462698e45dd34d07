/*
 * Keeps two fixed WAV files, A.wav and B.wav, in one directory: a current slot holds audio for the
 * sentence being played and a next slot holds audio rendered ahead of time. Each slot remembers
 * the key (token, voice, rate) it was rendered for. A request whose key differs discards the slot,
 * which deletes the file and cancels its producer. All slot changes happen under one lock and
 * raise Changed. PromoteOrCreateCurrentToPathAsync is the read path: it reuses, promotes or
 * regenerates a slot, then hands back the file only if that slot is still tracked and the file
 * exists.
 */
using Leggio.Documents;

namespace LanriRix.Maui;

/// <summary>Structured slot cache event.</summary>
public sealed record PiperSlotEvent(
    string Operation,
    PiperAudioSlotId Slot,
    string Role,
    PiperAudioKey Key);

/// <summary>
/// Owns the two durable Piper playback files and invalidates either slot when
/// the voice or speed that produced it changes.
/// </summary>
public sealed class PiperAudioSlots : IDisposable
{
    /// <summary>
    /// One render attempt: the file it writes, the key it was made for, its cancellation source,
    /// and a task whose result says whether the file was written. Discarded is set under the gate
    /// and makes the slot unusable even if its task later reports success.
    /// </summary>
    private sealed class Slot(PiperAudioSlotId id, PiperAudioKey key,
        CancellationTokenSource cancellation, Task<bool> task)
    {
        public PiperAudioSlotId Id { get; } = id;
        public PiperAudioKey Key { get; } = key;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public Task<bool> Task { get; } = task;
        public bool Discarded { get; set; }
    }

    private readonly string directory;
    private readonly object gate = new();
    /// <summary>
    /// One semaphore per file, so a new writer of A.wav waits until the previous A.wav producer has
    /// finished.
    /// </summary>
    private readonly SemaphoreSlim slotAWrite = new(1, 1);
    private readonly SemaphoreSlim slotBWrite = new(1, 1);
    private Slot? current;
    private Slot? next;

    public event Action<PiperSlotEvent>? Changed;

    public PiperAudioSlots(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(Path.GetTempPath(), "leggio-piper-slots");
        Directory.CreateDirectory(this.directory);
    }

    /// <summary>
    /// Starts rendering a fresh candidate without invalidating a current slot
    /// that still matches the requested configuration.
    /// </summary>
    public void PrepareCurrentToPath(PiperAudioKey key,
        Func<string, CancellationToken, Task<bool>> create)
    {
        lock (gate)
        {
            // A current slot with the same key is kept whether it is still rendering or already
            // done.
            if (current?.Key == key) return;
            // Regeneration keeps the file current already uses and starts with A when there is
            // none.
            var id = current?.Id ?? PiperAudioSlotId.A;
            Discard(current, "invalidate");
            Discard(next, "invalidate");
            next = null;
            current = Create(id, key, create);
            Notify("prepare", current, "current");
        }
    }

    public void PrepareCurrent(PiperAudioKey key, Func<CancellationToken, Task<string?>> create) =>
        PrepareCurrentToPath(key, (path, cancellation) =>
            CopyLegacyAsync(path, create, cancellation));

    /// <summary>
    /// Starts producing the opposite slot before the current sentence begins.
    /// Re-scheduling the same configuration is idempotent.
    /// </summary>
    public void ScheduleNextToPath(PiperAudioKey key,
        Func<string, CancellationToken, Task<bool>> create)
    {
        lock (gate)
        {
            if (next?.Key == key || current?.Key == key) return;
            Discard(next, "invalidate");
            // The prefetch goes to the file current is not using, so playback and prefetch never
            // share a file. With no current slot it takes A.
            next = Create(current?.Id == PiperAudioSlotId.A
                ? PiperAudioSlotId.B : PiperAudioSlotId.A, key, create);
            Notify("prefetch", next, "next");
        }
    }

    public void ScheduleNext(PiperAudioKey key, Func<CancellationToken, Task<string?>> create) =>
        ScheduleNextToPath(key, (path, cancellation) =>
            CopyLegacyAsync(path, create, cancellation));

    /// <summary>
    /// Atomically promotes a usable prefetch or regenerates the current slot.
    /// </summary>
    public async Task<string?> PromoteOrCreateCurrentToPathAsync(PiperAudioKey key,
        Func<string, CancellationToken, Task<bool>> create)
    {
        Slot slot;
        bool promoted = false;
        lock (gate)
        {
            // A current slot whose render failed is made again below rather than reused.
            if (current?.Key == key && current.Task is not { IsCompletedSuccessfully: true, Result: false })
            {
                slot = current;
                promoted = false;
            }
            else if (next?.Key == key)
            {
                // Current is discarded before being replaced, because Discard labels its event by
                // comparing the slot with current. For example, with A current for k1 and B next
                // for k2, a call with k2 discards A and makes B current.
                Discard(current, "invalidate");
                current = next;
                next = null;
                slot = current;
                promoted = true;
                Notify("promote", slot, "current");
            }
            else
            {
                var id = current?.Id ?? PiperAudioSlotId.A;
                Discard(current, "invalidate");
                Discard(next, "invalidate");
                next = null;
                current = Create(id, key, create);
                slot = current;
                Notify("generate", slot, "current");
            }
        }

        var path = await PathIfUsableAsync(slot).ConfigureAwait(false);
        if (path is not null) return path;
        // Only a promoted prefetch gets a second attempt; a reused or freshly generated current
        // that fails yields null.
        if (!promoted) return null;

        lock (gate)
        {
            // Another call may have replaced current during the await; that newer slot is left
            // alone.
            if (!ReferenceEquals(current, slot)) return null;
            var id = slot.Id;
            Discard(current, "invalidate");
            current = Create(id, key, create);
            slot = current;
            Notify("generate", slot, "current");
        }
        return await PathIfUsableAsync(slot).ConfigureAwait(false);
    }

    public Task<string?> PromoteOrCreateCurrentAsync(PiperAudioKey key,
        Func<CancellationToken, Task<string?>> create) =>
        PromoteOrCreateCurrentToPathAsync(key, (path, cancellation) =>
            CopyLegacyAsync(path, create, cancellation));

    public void Invalidate()
    {
        lock (gate)
        {
            Discard(current, "invalidate");
            Discard(next, "invalidate");
            current = next = null;
        }
    }

    public void InvalidateNext()
    {
        lock (gate)
        {
            Discard(next, "invalidate");
            next = null;
        }
    }

    public void Dispose() => Invalidate();

    private Slot Create(PiperAudioSlotId id, PiperAudioKey key,
        Func<string, CancellationToken, Task<bool>> create)
    {
        var cancellation = new CancellationTokenSource();
        var path = Path.Combine(directory,
            id == PiperAudioSlotId.A ? "A.wav" : "B.wav");
        // Removing the old file first keeps a stale WAV from passing the File.Exists check in
        // PathIfUsableAsync.
        Delete(path);
        return new Slot(id, key, cancellation, ProduceAsync(create, path,
            cancellation.Token, id == PiperAudioSlotId.A ? slotAWrite : slotBWrite));
    }

    private async Task<string?> PathIfUsableAsync(Slot slot)
    {
        var produced = await slot.Task.ConfigureAwait(false);
        var path = Path.Combine(directory,
            slot.Id == PiperAudioSlotId.A ? "A.wav" : "B.wav");
        lock (gate)
        {
            // The file is only deleted when the slot is still tracked, because a discarded slot's
            // file may already belong to a newer slot with the same id.
            if (produced && !slot.Discarded
                && (ReferenceEquals(slot, current) || ReferenceEquals(slot, next))
                && File.Exists(path))
                return path;

            // A lost race can reveal a WAV after invalidation. It is no longer
            // a known cache entry and therefore cannot survive the failed use.
            if (ReferenceEquals(slot, current) || ReferenceEquals(slot, next))
                Delete(path);
            return null;
        }
    }

    private static async Task<bool> ProduceAsync(
        Func<string, CancellationToken, Task<bool>> create, string path,
        CancellationToken cancellation, SemaphoreSlim slotWrite)
    {
        // The wait takes no token, so a cancelled producer still queues behind the earlier writer;
        // the check just after it then skips the render.
        await slotWrite.WaitAsync().ConfigureAwait(false);
        try
        {
            if (cancellation.IsCancellationRequested) return false;
            var result = await create(path, cancellation).ConfigureAwait(false);
            // A render that finishes after cancellation deletes its output so the file cannot be
            // taken for the newer key's audio.
            if (!cancellation.IsCancellationRequested) return result;
            Delete(path);
            return false;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation and every other exception, the latter logged, come back as false, so
            // callers see failure only through the result.
            return false;
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("PiperAudioSlots.cleanup.failed", ex, operation: nameof(ProduceAsync));
            return false;
        }
        finally
        {
            slotWrite.Release();
        }
    }

    private static async Task<bool> CopyLegacyAsync(string destination,
        Func<CancellationToken, Task<string?>> create, CancellationToken cancellation)
    {
        // Adapts a producer that returns its own file: the file is copied into the slot path and
        // the source deleted, unless the source already is that path. A null, empty or missing
        // source counts as a failed render.
        var source = await create(cancellation).ConfigureAwait(false);
        if (string.IsNullOrEmpty(source) || !File.Exists(source)) return false;
        if (!string.Equals(source, destination, StringComparison.Ordinal))
        {
            File.Copy(source, destination, overwrite: true);
            Delete(source);
        }
        return true;
    }

    private void Discard(Slot? slot, string operation)
    {
        // Repeat discards do nothing, so each slot notifies, deletes and cancels once.
        if (slot is null || slot.Discarded) return;
        Notify(operation, slot, ReferenceEquals(slot, current) ? "current" : "next");
        slot.Discarded = true;
        // The WAV belongs to the token or configuration that produced it. A
        // newer token can safely begin writing before the older producer has
        // observed cancellation.
        Delete(Path.Combine(directory,
            slot.Id == PiperAudioSlotId.A ? "A.wav" : "B.wav"));
        slot.Cancellation.Cancel();
        // The source is disposed only after the producer task completes, so its token stays valid
        // while the producer is running.
        _ = slot.Task.ContinueWith(_ => slot.Cancellation.Dispose(),
            TaskContinuationOptions.ExecuteSynchronously);
    }

    private void Notify(string operation, Slot slot, string role)
    {
        // Every caller holds the gate, so Changed handlers run inside the lock.
        Changed?.Invoke(new PiperSlotEvent(operation, slot.Id, role, slot.Key));
    }

    private static void Delete(string path)
    {
        // Deleting is best effort; IO and access errors are ignored.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Record equality compares token, voice and rate, so a change to any of them makes a slot's key no
/// longer match.
/// </summary>
public readonly record struct PiperAudioKey(
    PlaybackToken Token, string Voice, float Rate);

/// <summary>The two durable playback files, A.wav and B.wav.</summary>
public enum PiperAudioSlotId
{
    A,
    B,
}
