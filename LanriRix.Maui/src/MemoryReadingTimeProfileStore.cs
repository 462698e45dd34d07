/*
 * Keeps reading-time profiles in a dictionary held by this object, keyed by each key's persistence
 * string, so nothing outlives the instance.
 */
namespace LanriRix.Maui;

/// <summary>A non-persistent reading-time history for previews and doctests.</summary>
public sealed class MemoryReadingTimeProfileStore : IReadingTimeProfileStore
{
    readonly Dictionary<string, ReadingTimeProfile> profiles = [];

    public ReadingTimeProfile? Load(ReadingTimeProfileKey key) =>
        profiles.TryGetValue(key.PersistenceKey, out var profile) ? profile : null;

    /// <summary>
    /// Saving again under the same key replaces the earlier profile.
    /// </summary>
    public void Save(ReadingTimeProfileKey key, ReadingTimeProfile profile) => profiles[key.PersistenceKey] = profile;
}
