/*
 * Collects timing and volume counters for one PCM streaming request and writes them as deferred
 * playback log entries tagged with generation, paragraph and session. BeginNative and EndNative
 * bracket each native generation call, resetting per-call counters while request totals keep
 * growing. CallbackReceived and BufferScheduled log detail only for their first occurrence, and
 * Summary reports totals since construction. Only the first-scheduled flag uses interlocked or
 * volatile access; other counters are plain fields.
 */
using System.Diagnostics;

namespace LanriRix.Maui;

internal sealed class PcmStreamingDiagnostics
{
    private readonly long requestedAt;
    private long generation;
    private PlaybackToken token;
    private long nativeStartedAt;
    private long queueWaitTicks;
    private long receivedFrames;
    private long scheduledFrames;
    private int callbacks;
    private int nativeCalls;
    private int nativeCallbacks;
    private int firstScheduled;
    private double nativeAudioSeconds;
    private double receivedAudioSeconds;
    private long nativeQueueWaitStarted;

    public PcmStreamingDiagnostics(long generation, PlaybackToken token)
    {
        this.generation = generation;
        this.token = token;
        requestedAt = Stopwatch.GetTimestamp();
    }

    internal void Write(string name, string detail) =>
        PlaybackLog.WriteDeferred($"piper.pcm.diag.{name}",
            generation,
            token.ParagraphIndex,
            detail: $"session={token.SessionId};{detail}");

    /// <summary>
    /// Calls to Trace, including evaluation of their arguments, are removed unless the calling code
    /// is compiled with this symbol defined.
    /// </summary>
    [Conditional("LEGGIO_VERBOSE_PCM_LOGS")]
    internal void Trace(string name, string detail) => Write(name, detail);

    internal void BeginNative(string part, int words, int characters, bool? wordTiming = null)
    {
        nativeStartedAt = Stopwatch.GetTimestamp();
        nativeCallbacks = 0;
        nativeAudioSeconds = 0;
        // Snapshots the running queue wait so EndNative reports only waits during this call: 500
        // ticks before and 800 after gives 300 ticks.
        nativeQueueWaitStarted = queueWaitTicks;
        nativeCalls++;
        Write("generate.begin",
            $"call={nativeCalls};part={part};words={words};characters={characters}" +
            (wordTiming is { } present ? $";wordTiming={present}" : ""));
    }

    internal void EndNative(int result)
    {
        // Invariant formatting keeps a dot as the decimal separator in any culture. Ticks become
        // milliseconds via Stopwatch.Frequency: 30,000 ticks at 10,000,000 Hz is 3 ms.
        var detail = FormattableString.Invariant(
            $"call={nativeCalls};result={result};elapsedGenerateMs={Stopwatch.GetElapsedTime(nativeStartedAt).TotalMilliseconds:F3};callbacks={nativeCallbacks};audioSeconds={nativeAudioSeconds:F3};queueWaitMs={(queueWaitTicks - nativeQueueWaitStarted) * 1000d / Stopwatch.Frequency:F3}");
        Write("generate.end", detail);
    }

    internal void CallbackReceived(int frames, int sampleRate)
    {
        receivedFrames += frames;
        // A zero or negative rate still counts frames but adds no seconds, so the sums never
        // become infinite or NaN. 22050 frames at 22050 Hz adds one second.
        if (sampleRate > 0)
        {
            var seconds = (double)frames / sampleRate;
            nativeAudioSeconds += seconds;
            receivedAudioSeconds += seconds;
        }
        callbacks++;

        // The pre-increment makes the first callback of each native call, not just the first of
        // the request, log its detail.
        if (++nativeCallbacks != 1) return;
        Write("callback.first",
            FormattableString.Invariant(
                $"call={nativeCalls};frames={frames};sampleRate={sampleRate};firstCallbackMs={Stopwatch.GetElapsedTime(nativeStartedAt).TotalMilliseconds:F3};requestElapsedMs={Stopwatch.GetElapsedTime(requestedAt).TotalMilliseconds:F3}"));
    }

    internal void QueueWait(long ticks) => queueWaitTicks += ticks;
    /// <summary>
    /// Stays true until the first speech buffer is scheduled.
    /// </summary>
    internal bool NeedsFirstBufferDetail => Volatile.Read(ref firstScheduled) == 0;

    internal void BufferScheduled(int frames, bool isSpeech, string queue)
    {
        // Non-speech buffers neither count frames nor claim the first-buffer log.
        if (!isSpeech) return;
        scheduledFrames += frames;
        // The exchange lets only one caller see zero, so the first-buffer entry is written once
        // even under concurrent scheduling.
        if (Interlocked.Exchange(ref firstScheduled, 1) == 0)
        {
            Write("buffer.first.scheduled",
                FormattableString.Invariant(
                    $"frames={frames};requestElapsedMs={Stopwatch.GetElapsedTime(requestedAt).TotalMilliseconds:F3};{queue}"));
        }
    }

    internal void Summary()
    {
        var elapsed = Stopwatch.GetElapsedTime(requestedAt).TotalMilliseconds;
        var queueMs = queueWaitTicks * 1000d / Stopwatch.Frequency;
        Write("segment.summary",
            FormattableString.Invariant(
                $"elapsedRequestMs={elapsed:F3};queueWaitMs={queueMs:F3};callbacks={callbacks};nativeCalls={nativeCalls};receivedFrames={receivedFrames};audioSeconds={receivedAudioSeconds:F3};scheduledSpeechFrames={scheduledFrames}"));
    }
}
