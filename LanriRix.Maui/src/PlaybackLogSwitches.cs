/*
 * Decides whether a named playback log entry is written. An error other than "none" always is;
 * otherwise the name's prefix is checked against the verbosity switches, which ShouldWrite passes
 * to Allow from the constants above.
 */
namespace LanriRix.Maui;

internal static class PlaybackLogSwitches {
    internal const bool Enabled = true;
    internal const bool VerbosePcm = false;
    internal const bool VerboseReader = false;
    internal const bool Resources = true;

    internal static bool ShouldWrite(string name, string error)
        => error is not null and not "none"
            || Allow(name, error, pcm: VerbosePcm, reader: VerboseReader, resources: Resources);

    internal static bool Allow(string name, string error, bool pcm, bool reader, bool resources) {
        if (error is not null and not "none")
            return true;
        if (name.StartsWith("speech.memory.", StringComparison.Ordinal))
            return resources;
        if (!reader
            && (name.StartsWith("PCM-UI-DIAG.", StringComparison.Ordinal)
                || name is "position.viewport.observed" or "nowplaying.publish" or "reader.sentence.presented"))
            return false;
        // With PCM verbosity off, only the listed session, summary, generate, failure and queue
        // names pass. A null error counts as no error, just as "none" does.
        if (!pcm && name.StartsWith("piper.pcm.diag.", StringComparison.Ordinal))
            return name is "piper.pcm.diag.session" or "piper.pcm.diag.segment.summary"
                or "piper.pcm.diag.generate.begin" or "piper.pcm.diag.request.failed"
                or "piper.pcm.diag.generate.end" or "piper.pcm.diag.queue.refill"
                or "piper.pcm.diag.queue.empty";
        return true;
    }
}
