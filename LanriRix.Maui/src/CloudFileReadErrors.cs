using System.IO;

namespace LanriRix.Maui;

/// <summary>
/// Lets callers catch FileNotFoundException uniformly across native file APIs.
/// </summary>
static class CloudFileReadErrors
{
    // Maps Cocoa's file-not-found error codes to a FileNotFoundException.
    internal static IOException FromNative(
        string? domain, long code, string path, string message) =>
        domain == "NSCocoaErrorDomain" && code is 4 or 260
            ? new FileNotFoundException(message, path)
            : new IOException(message);
}
