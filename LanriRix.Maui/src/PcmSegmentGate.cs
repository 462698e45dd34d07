namespace LanriRix.Maui;

/// <summary>
/// Synchronizes the two terminal signals from one PCM playback attempt. Native generation can
/// finish before MediaPlayer reaches ReadyForDisplay when the first segment is short; playback
/// must wait for both signals without assuming one outcome is hard-coded before the other.
/// </summary>
public sealed class PcmSegmentGate
{
    private readonly object gate = new();
    private long generation = -1;
    private PlaybackToken token;
    private bool playerStarted;
    private bool generationReleased;
    private bool delivered;

    /// <summary>Arms a new segment and invalidates an unpaired attempt from an older generation.</summary>
    public void Begin(long sessionGeneration, PlaybackToken segment)
    {
        lock (gate)
        {
            // The player-start signal survives Begin within the same generation, so later segments
            // of that session deliver on generation release alone.
            if (generation != sessionGeneration)
            {
                playerStarted = false;
            }
            generation = sessionGeneration;
            token = segment;
            generationReleased = false;
            delivered = false;
        }
    }

    /// <summary>Records MediaPlayer readiness and reports whether the segment has both signals.</summary>
    public bool PlayerStarted(long sessionGeneration)
    {
        lock (gate)
        {
            // No token check here: a start from any segment of the current generation counts.
            if (sessionGeneration != generation) return false;
            playerStarted = true;
            return TryDeliver();
        }
    }

    /// <summary>Records native release of the segment and reports whether both signals are present.</summary>
    public bool GenerationReleased(long sessionGeneration, PlaybackToken segment)
    {
        lock (gate)
        {
            // Releases from an older generation or a superseded segment are ignored.
            if (sessionGeneration != generation || segment != token) return false;
            generationReleased = true;
            return TryDeliver();
        }
    }

    public void Invalidate()
    {
        lock (gate)
        {
            // After this, signals match nothing until Begin arms a generation again, unless a
            // caller passes -1.
            generation = -1;
            playerStarted = false;
            generationReleased = false;
            delivered = false;
        }
    }

    private bool TryDeliver()
    {
        // Each Begin yields true at most once, whichever signal arrives second.
        if (delivered || !playerStarted || !generationReleased) return false;
        delivered = true;
        return true;
    }
}
