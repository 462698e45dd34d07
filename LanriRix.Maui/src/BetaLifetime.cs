/*
 * Decides whether a beta build has lapsed: its publish timestamp from assembly metadata plus 90
 * days, compared with a caller-supplied current time.
 */
using System.Globalization;
using System.Reflection;
namespace LanriRix.Maui;

/// <summary>Expiry calculation for bounded desktop beta releases.</summary>
public sealed class BetaLifetime
{
    public const int ValidDays = 90;

    public BetaLifetime(DateTimeOffset publishedAtUtc)
        => ExpiresAtUtc = publishedAtUtc.ToUniversalTime().AddDays(ValidDays);

    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Inclusive: exactly 90 days after publishing already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAtUtc;

    /// <summary>Reads the release timestamp generated into the assembly metadata.</summary>
    public static BetaLifetime FromAssembly(Assembly assembly)
    {
        string? raw = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(a => a.Key == "Leggio.BetaPublishedAtUtc")?.Value;
        // A missing or unparsable timestamp falls back to MinValue, so the expiry lies far in the
        // past and the build reports expired.
        return new(DateTimeOffset.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTimeOffset value) ? value : DateTimeOffset.MinValue);
    }
}
