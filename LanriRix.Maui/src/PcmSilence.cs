namespace LanriRix.Maui;

static class PcmSilence
{
    /// <summary>
    /// Appends the given seconds of silence in blocks of at most maximumFrames; stops and returns
    /// false as soon as the player refuses a block. Nothing is appended for zero or less.
    /// </summary>
    public static bool Append(double seconds, int sampleRate, int maximumFrames, Func<float[], bool> append)
    {
        long remaining = double.IsFinite(seconds) ? (long)Math.Round(Math.Max(0, seconds) * sampleRate) : 0;
        while (remaining > 0)
        {
            int frames = (int)Math.Min(remaining, Math.Max(1, maximumFrames));
            if (!append(new float[frames]))
                return false;
            remaining -= frames;
        }
        return true;
    }
}
