/*
 * A bounded queue of float sample chunks, measured in frames rather than chunk count and guarded
 * by a lock object that the caller supplies. Enqueue blocks the producer under that lock while the
 * new chunk would push the frame total past capacity, and it copies the caller's range so the
 * caller can reuse its buffer. TryDequeue, SetPaused and Close each pulse the monitor to wake a
 * blocked producer. While paused the wait has no deadline. Otherwise a stall that outlasts
 * deliveryTimeout without new demand throws TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LanriRix.Maui;

/// <summary>
/// Owning, backpressured PCM queue shared by the Windows sink delegate and
/// producer worker. Every stored chunk is copied before the sink can retain a
/// reference to it.
/// </summary>
internal sealed class WindowsPcmQueue
{
    /// <summary>
    /// Every member locks this object, and Monitor.Wait and PulseAll use it as the condition, so
    /// any other state guarded by the same object shares these wakes.
    /// </summary>
    private readonly object gate;
    private readonly Queue<Chunk> chunks = new();
    private readonly int capacity;
    private readonly TimeSpan deliveryTimeout;
    private readonly TimeProvider clock;
    /// <summary>
    /// Sum of Samples.Length over the queued chunks; capacity bounds this total.
    /// </summary>
    private int frames;
    private bool closed;
    private bool paused;
    /// <summary>
    /// Bumped by each dequeue and each pause change; Enqueue compares a snapshot of it to tell real
    /// progress from a plain wake.
    /// </summary>
    private long demandVersion;

    internal WindowsPcmQueue(
        object gate,
        int capacity,
        TimeSpan? deliveryTimeout = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(gate);
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.gate = gate;
        this.capacity = capacity;
        this.deliveryTimeout = deliveryTimeout ?? TimeSpan.FromSeconds(15);
        if (this.deliveryTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(deliveryTimeout));
        this.clock = clock ?? TimeProvider.System;
    }

    internal int Count
    {
        get { lock (gate) return chunks.Count; }
    }

    internal int Frames
    {
        get { lock (gate) return frames; }
    }

    internal bool Enqueue(float[] source, int offset, int count, long firstFrame)
    {
        // A chunk larger than capacity could never fit and would wait forever, so it is rejected
        // up front: with capacity 4800, a count of 4801 throws.
        if (count <= 0 || count > capacity) throw new ArgumentOutOfRangeException(nameof(count));
        lock (gate)
        {
            long acceptedDemandVersion = demandVersion;
            long stallStarted = clock.GetTimestamp();
            // Example: capacity 4800, frames 4000, count 1000 gives 5000 > 4800, so the producer
            // waits until dequeues free at least 200 frames.
            while (!closed && frames + count > capacity)
            {
                if (paused)
                {
                    // The wait is untimed, and the budget restarts after waking, so time spent
                    // paused is never charged as a stall.
                    Monitor.Wait(gate);
                    acceptedDemandVersion = demandVersion;
                    stallStarted = clock.GetTimestamp();
                    continue;
                }

                if (acceptedDemandVersion != demandVersion)
                {
                    // Only forward demand or an immediate discard/close restarts
                    // the stall budget; spurious wakes and pauses cannot.
                    acceptedDemandVersion = demandVersion;
                    stallStarted = clock.GetTimestamp();
                }
                TimeSpan elapsed = clock.GetElapsedTime(stallStarted);
                if (elapsed >= deliveryTimeout)
                    throw new TimeoutException(
                        $"Windows PCM delivery stalled for {elapsed.TotalSeconds:F3}s; " +
                        $"queuedFrames={frames};capacityFrames={capacity}.");
                // Waits only for the remaining budget: with a 15s timeout and 9s elapsed, it waits
                // at most 6s and then rechecks the loop.
                Monitor.Wait(gate, deliveryTimeout - elapsed);
            }
            // Closing ends the wait; nothing is stored, and the false return tells the producer to
            // stop.
            if (closed) return false;

            float[] copy = new float[count];
            Array.Copy(source, offset, copy, 0, count);
            chunks.Enqueue(new Chunk(copy, firstFrame));
            frames += count;
            return true;
        }
    }

    internal bool TryDequeue(out Chunk chunk)
    {
        lock (gate)
        {
            if (!chunks.TryDequeue(out chunk!)) return false;
            frames -= chunk.Samples.Length;
            // Every dequeue counts as forward demand, so a later unpause never
            // erases demand released by an earlier dequeue.
            demandVersion++;
            // Wakes every waiter so that each one rechecks the space now freed.
            Monitor.PulseAll(gate);
            return true;
        }
    }

    internal void SetPaused(bool value)
    {
        lock (gate)
        {
            // Setting the same value bumps no version and wakes nobody.
            if (paused == value) return;
            paused = value;
            demandVersion++;
            Monitor.PulseAll(gate);
        }
    }

    internal void Close(bool discard)
    {
        lock (gate)
        {
            closed = true;
            // Without discard, queued chunks stay for TryDequeue to drain, while Enqueue refuses
            // new ones.
            if (discard)
            {
                chunks.Clear();
                frames = 0;
            }
            Monitor.PulseAll(gate);
        }
    }

    internal sealed record Chunk(float[] Samples, long FirstFrame);
}
