/*
 * Tracks a set of selected library item ids while an edit mode is active and deletes them one at a
 * time through caller-supplied callbacks, returning which ids were removed and which failed. While
 * a deletion runs, Begin, End and Toggle do nothing and CanDelete is false, so the selection
 * cannot change under the loop. LibraryLoadDiagnostics times one library load. It logs on
 * construction, around each measured phase, on Complete or Fail, and once on Dispose, tagging
 * every entry with a random per-load id.
 */
using System.Diagnostics;

namespace LanriRix.Maui;

public sealed class LibraryEditState
{
    private readonly HashSet<string> selected = new();

    public bool IsEditing { get; private set; }
    public bool IsDeleting { get; private set; }
    /// <summary>
    /// Returns a copy, so callers holding it are unaffected by later Toggle or DeleteAsync changes.
    /// </summary>
    public IReadOnlyCollection<string> Selected => selected.ToArray();
    public bool CanDelete => IsEditing && !IsDeleting && selected.Count > 0;

    public bool Contains(string id) => selected.Contains(id);
    public void Begin() { if (!IsDeleting) IsEditing = true; }
    public void End() { if (IsDeleting) return; IsEditing = false; selected.Clear(); }
    public void Toggle(string id)
    {
        if (!IsEditing || IsDeleting) return;
        // A failed Add means the id was already selected, so toggling it again removes it.
        if (!selected.Add(id)) selected.Remove(id);
    }
    public void Reconcile(IEnumerable<string> available) => selected.IntersectWith(available);

    public async Task<LibraryDeletionResult> DeleteAsync(
        Func<string, Task> remove,
        Func<string, Task>? beforeRemove = null)
    {
        if (!CanDelete) return new([], []);
        IsDeleting = true;
        var deleted = new List<string>(); var failed = new List<string>();
        try
        {
            // Iterates a copy because each successful id is removed from selected inside the loop.
            foreach (var id in selected.ToArray())
            {
                try
                {
                    if (beforeRemove is not null) await beforeRemove(id);
                    await remove(id);
                    deleted.Add(id); selected.Remove(id);
                }
                catch (Exception exception) { PlaybackLog.WriteException("LibraryEditState.caught", exception); failed.Add(id); }
            }
        }
        finally { IsDeleting = false; }
        // Edit mode ends only when every id was removed; otherwise the failed ids stay selected
        // for a retry.
        if (failed.Count == 0) End();
        return new(deleted, failed);
    }
}

internal sealed class LibraryLoadDiagnostics : IDisposable
{
    private readonly string id = Guid.NewGuid().ToString("N");
    private readonly string scope;
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private bool ended;
    private string outcome = "incomplete";

    public LibraryLoadDiagnostics(string scope)
    {
        this.scope = scope;
        Write("begin");
    }

    public async Task<T> MeasureAsync<T>(string phase, Func<Task<T>> action)
    {
        var timer = Stopwatch.StartNew(); Write("phase.begin", phase);
        try { var value = await action(); Write("phase.end", phase, timer.ElapsedMilliseconds); return value; }
        catch (Exception error) { Write("phase.failed", phase, timer.ElapsedMilliseconds, error.GetType().Name); throw; }
    }

    /// <summary>
    /// Wraps the action in one that returns a bool so the generic overload does the timing and
    /// logging.
    /// </summary>
    public Task MeasureAsync(string phase, Func<Task> action) => MeasureAsync(phase, async () => { await action(); return true; });
    public void Complete(int count) { outcome = "completed"; Write("result", count: count); }
    public void Skip() => outcome = "superseded-or-busy";
    public void Fail(Exception error) { PlaybackLog.WriteException("library.load.failed", error); outcome = "failed"; Write("failed", errorType: error.GetType().Name); }

    public void Dispose()
    {
        // Keeps a second Dispose from writing another end entry.
        if (ended) return;
        ended = true;
        Write("end", durationMs: elapsed.ElapsedMilliseconds);
    }

    /// <summary>
    /// A count of -1 marks entries that carry no count; exceptions from logging are swallowed so
    /// they cannot interrupt the load being measured.
    /// </summary>
    private void Write(string name, string phase = "total", long durationMs = 0, string? errorType = null, int count = -1)
    {
        try
        {
            PlaybackLog.WriteDeferred(
                "library.load." + name,
                errorType: errorType,
                detail: $"load={id};scope={scope};phase={phase};durationMs={durationMs};count={count};outcome={outcome}");
        }
        catch (Exception) { }
    }
}
