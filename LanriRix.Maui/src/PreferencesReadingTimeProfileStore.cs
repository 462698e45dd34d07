/*
 * Stores each reading-time profile as one preference string of word count, seconds and sample
 * count joined by '|', and parses it back. Load returns null when the stored text is missing or
 * malformed.
 */
using System.Globalization;
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

/// <summary>Preferences-backed reading-time profile store.</summary>
public sealed class PreferencesReadingTimeProfileStore : IReadingTimeProfileStore
{
    public ReadingTimeProfile? Load(ReadingTimeProfileKey key)
    {
        string[] parts = Preferences.Get(key.PersistenceKey, string.Empty).Split('|');
        // A missing key splits into one part, so it yields null; NumberStyles.None also rejects
        // signed counts.
        return parts.Length == 3
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int words)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int samples)
            ? new ReadingTimeProfile(words, seconds, samples)
            : null;
    }

    public void Save(ReadingTimeProfileKey key, ReadingTimeProfile profile)
    {
        // Invariant "R" formatting keeps seconds exact and avoids a culture comma that Load could
        // not parse.
        Preferences.Set(key.PersistenceKey, $"{profile.Words}|{profile.Seconds.ToString("R", CultureInfo.InvariantCulture)}|{profile.Samples}");
    }
}
