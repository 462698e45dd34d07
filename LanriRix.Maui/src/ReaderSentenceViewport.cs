namespace LanriRix.Maui;

/// <summary>Places the unit bottom at the selected 75% line when the page can scroll far enough.</summary>
internal static class ReaderSentenceViewport
{
    /// <summary>
    /// Returns a scroll offset that places the unit bottom at 75% of the space between the insets.
    /// </summary>
    internal static double Target(double sentenceBottom, double viewport, double content, double insetTop, double insetBottom)
    {
        var minimum = -insetTop;
        // Keeps the upper limit from going below the lower one when the content is shorter than
        // the viewport.
        var maximum = Math.Max(minimum, content - viewport + insetBottom);
        var usableHeight = Math.Max(0, viewport - insetTop - insetBottom);
        // Example: bottom 900, viewport 800, top inset 50, bottom inset 50: usable height 700 and
        // target 900-50-525 = 325, inside the limits.
        return Math.Clamp(sentenceBottom - insetTop - usableHeight * .75, minimum, maximum);
    }
}
