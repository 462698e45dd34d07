/*
 * Hands out versioned requests so that asynchronous work can check whether it is still current.
 * Every Next call, activation change or disposal increments the version, which invalidates older
 * requests. Deactivation also cancels the shared token.
 */
namespace LanriRix.Maui;

internal sealed class ReaderPresentationGate : IDisposable
{
    long version;
    bool disposed;
    CancellationTokenSource lifetime = new();

    internal bool Active { get; private set; } = true;
    /// <summary>
    /// After disposal this returns an already-cancelled token instead of touching the disposed
    /// source.
    /// </summary>
    internal CancellationToken Cancellation => disposed ? new CancellationToken(true) : lifetime.Token;

    internal Request? Next()
    {
        // The version is incremented even when the gate is inactive, so a null result still
        // invalidates outstanding requests.
        version++;
        if (!Active || disposed) return null;
        return new Request(version, lifetime.Token);
    }

    internal bool Current(Request request) => !disposed && Active && version == request.Version;

    internal bool SetActive(bool active)
    {
        if (disposed || Active == active) return false;
        Active = active;
        version++;
        // A cancelled source cannot be reset, so reactivation replaces it with a fresh one.
        if (!active) lifetime.Cancel(); else { lifetime.Dispose(); lifetime = new(); }
        return true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Active = false;
        version++;
        lifetime.Cancel();
        lifetime.Dispose();
    }

    internal readonly record struct Request(long Version, CancellationToken Cancellation);
}
