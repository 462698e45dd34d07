namespace LanriRix.Maui;

/// <summary>
/// Declares no members, so it holds no state and no behavior.
/// </summary>
static class CatalogCacheFile
{
}
