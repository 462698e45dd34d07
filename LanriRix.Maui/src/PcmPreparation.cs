namespace LanriRix.Maui;

/// <summary>
/// Identifies one immutable read-aloud slice before TextPreparation renders its PCM payload.
/// Voice and speed are part of the key because either can invalidate PCM independently of the
/// text. Natural EPUB background preparation and explicit Markdown intent can own the same
/// token without rebuilding its already-synthesized payload.
/// </summary>
public sealed class PcmPreparation
{
    private readonly object gate = new();
    private Key? key;
    private bool adopted;

    /// <summary>Starts ownership unless the exact PCM contract is already owned.</summary>
    public bool Prepare(PlaybackToken token, string voice, float rate)
    {
        lock (gate)
        {
            var next = new Key(token, voice, rate);
            // The record struct compares token, voice and rate together, so re-preparing an
            // identical contract keeps the existing payload and its adoption state.
            if (key == next) return false;
            key = next;
            // A new contract starts unadopted so the first natural consumer of this slice can
            // claim it.
            adopted = false;
            return true;
        }
    }

    /// <summary>True while the exact token, voice, and speed still own this preparation.</summary>
    public bool Owns(PlaybackToken token, string voice, float rate)
    {
        lock (gate) return key == new Key(token, voice, rate);
    }

    /// <summary>Counts the first matching natural consumer as the single PCM preparer.</summary>
    public bool Adopt(PlaybackToken token, string voice, float rate)
    {
        lock (gate)
        {
            // Only the first matching caller gets true; later callers get false until Prepare sets
            // a different key or Invalidate runs.
            if (adopted || key != new Key(token, voice, rate)) return false;
            adopted = true;
            return true;
        }
    }

    /// <summary>Releases ownership when explicit intent supersedes the slice.</summary>
    public void Invalidate()
    {
        lock (gate) { key = null; adopted = false; }
    }

    private readonly record struct Key(PlaybackToken Token, string Voice, float Rate);
}
