namespace LanriRix.Maui;

/// <summary>
/// Writes the voice catalog cache so a reader sees either the old file or the new one, never a
/// partial write.
/// </summary>
static class CatalogCacheFile
{
    public static async Task ReplaceAsync(string path, string json, CancellationToken cancellation)
    {
        string temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, json, cancellation);
        File.Move(temporary, path, overwrite: true);
    }
}
