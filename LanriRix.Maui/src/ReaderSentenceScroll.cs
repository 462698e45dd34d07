/*
 * Scrolls the WinUI TextBlock behind a Label so the bottom of the highlighted unit sits three
 * quarters down the viewport, without animation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace LanriRix.Maui;

/// <summary>Scrolls only after the spoken unit has been highlighted, and requests only the unit bottom.</summary>
internal static class ReaderSentenceScroll
{
    internal static void Present(Label label, int start, int length, PlaybackToken token)
    {
        if ((label.Handler?.PlatformView as TextBlock) is not { } view) return;
        // The second Run is taken as the highlight; with fewer than two runs nothing scrolls.
        if (view.Inlines.OfType<Run>().Skip(1).FirstOrDefault() is not { } highlighted) return;
        // Rect of the last highlighted character.
        var bottom = highlighted.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
        view.StartBringIntoView(new BringIntoViewOptions
        {
            AnimationDesired = false,
            VerticalAlignmentRatio = .75,
            TargetRect = new Windows.Foundation.Rect(0, bottom.Top, view.ActualWidth, Math.Max(1, bottom.Height))
        });
    }
}
