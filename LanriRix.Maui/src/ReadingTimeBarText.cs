/*
 * Formats reading durations as hours and minutes, marking provisional values with a leading ≈.
 */
namespace LanriRix.Maui;

/// <summary>Duration formatting for the reading-time bar.</summary>
public static class ReadingTimeBarText
{
    public static string Elapsed(TimeSpan value, bool provisional = false)
    {
        // Rounds to whole minutes, with halves away from zero, and clamps negatives to zero; 150
        // minutes gives "02:30" and 90 seconds gives "00:02".
        int minutes = Math.Max(0, (int)Math.Round(value.TotalMinutes, MidpointRounding.AwayFromZero));
        return $"{(provisional ? "≈ " : string.Empty)}{minutes / 60:00}:{minutes % 60:00}";
    }

    /// <summary>
    /// Elapsed is called without the flag so the ≈ appears once, before the minus sign.
    /// </summary>
    public static string Remaining(TimeSpan value, bool provisional = false) =>
        (provisional ? "≈ " : string.Empty) + "-" + Elapsed(value);
}
