/*
 * Runs the optional capture delegate, returning a fixed marker when it is unset, or reporting the
 * exception when it throws.
 */
using System;

namespace LanriRix.Maui;

internal sealed class ReaderNativeStateProbe
{
    internal Func<string> Capture { get; set; }

    internal string Read(Action<Exception> recordFailure)
    {
        try { return Capture?.Invoke() ?? "nativeState=unavailable"; }
        catch (Exception error) { recordFailure(error); return "nativeState=capture-failed"; }
    }
}
