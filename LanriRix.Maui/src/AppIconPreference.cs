/*
 * Stores the user's explicit icon choice in Preferences. SelectedId returns null, meaning
 * automatic, when nothing is stored or the stored id is not in the catalogue.
 */
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

public static class AppIconPreference
{
    internal const string Key = "appearance.local.app-icon";
    public static string? SelectedId => AppIconChoices.Find(Preferences.Get(Key, string.Empty))?.Id;

    public static async System.Threading.Tasks.Task SelectAsync(
        string id,
        System.Func<string, System.Threading.Tasks.Task> apply)
    {
        if (AppIconChoices.Find(id) is null) throw new System.ArgumentOutOfRangeException(nameof(id));
        // apply runs before the id is saved, so if apply throws, the stored choice stays
        // unchanged.
        await apply(id);
        Preferences.Set(Key, id);
    }
}
