/*
 * Keeps a requested speaking rate and an effective rate that Observe lowers step by step while
 * playback runs short of reserve. SetRequested resets both rates and all timers, and Observe
 * returns true only when Effective drops.
 */
namespace LanriRix.Maui;

internal sealed class PocketRatePolicy(float requested) {
    private TimeSpan? playingSince, lowSince, lastReduction;
    internal float Requested { get; private set; } = requested;
    internal float Effective { get; private set; } = requested;
    internal bool SetRequested(float rate) {
        if (Math.Abs(rate - Requested) < .0001f)
            return false;
        Requested = Effective = rate;
        playingSince = lowSince = lastReduction = null;
        return true;
    }
    internal bool Observe(TimeSpan now, bool playing, double? reserve) {
        if (!playing || reserve is not { } value || !double.IsFinite(value) || value < 0) {
            playingSince = lowSince = null;
            return false;
        }
        playingSince ??= now;
        if (now - playingSince.Value < TimeSpan.FromSeconds(1))
            return false;
        if (value >= .6) {
            lowSince = null;
            return false;
        }
        lowSince ??= now;
        var critical = value < .2;
        // The first cut needs a second of playback and a reserve below 0.6 for 0.75 s, or 0.25 s
        // below 0.2. Later cuts come at least 1 s, or 0.5 s, apart.
        if (now - lowSince.Value < TimeSpan.FromSeconds(critical ? .25 : .75)
            || lastReduction is { } last && now - last < TimeSpan.FromSeconds(critical ? .5 : 1))
            return false;
        // With Requested 1.5 and a critical reserve, next is max(1, 1.4) = 1.4. The floor is 1, or
        // Requested when lower, so a requested 0.8 is never cut.
        var next = Math.Max(Math.Min(1, Requested), MathF.Round(Effective - (critical ? .1f : .05f), 2));
        if (next >= Effective)
            return false;
        Effective = next;
        lastReduction = now;
        return true;
    }
}
