/*
 * Lets one load start early and be reused by the next appearance, which consumes it.
 */
namespace LanriRix.Maui;
internal sealed class LibraryStartupLoad
{
    private Task? prepared;
    public Task PrepareAsync(Func<Task> load) => prepared ??= load();
    public Task AppearAsync(Func<Task> load)
    {
        var task = prepared;
        prepared = null;
        return task ?? load();
    }
}
