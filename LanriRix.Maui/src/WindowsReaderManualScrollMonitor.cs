/*
 * Finds the first ScrollViewer under a platform view by depth-first visual tree search and
 * forwards its direct-manipulation starts and mouse-wheel events to two callbacks. Attach returns
 * null when the view is not a DependencyObject or contains no ScrollViewer, and Dispose unhooks
 * the stored handlers.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LanriRix.Maui;

internal sealed class WindowsReaderManualScrollMonitor : IDisposable
{
    private readonly ScrollViewer scrollViewer;
    /// <summary>
    /// Kept as fields so that Dispose removes exactly the delegate instances that were added.
    /// </summary>
    private readonly EventHandler<object> directManipulationStarted;
    private readonly PointerEventHandler pointerWheelChanged;

    private WindowsReaderManualScrollMonitor(
        ScrollViewer scrollViewer,
        Action directManipulation,
        Action wheel)
    {
        this.scrollViewer = scrollViewer;
        directManipulationStarted = (_, _) => directManipulation();
        pointerWheelChanged = (_, _) => wheel();
        scrollViewer.DirectManipulationStarted += directManipulationStarted;
        // With handledEventsToo set, the wheel callback still fires when another handler, such as
        // the ScrollViewer's own scrolling, has already marked the event handled.
        scrollViewer.AddHandler(
            UIElement.PointerWheelChangedEvent,
            pointerWheelChanged,
            handledEventsToo: true);
    }

    public static WindowsReaderManualScrollMonitor Attach(
        object platformView,
        Action directManipulation,
        Action wheel)
    {
        if (platformView is DependencyObject root &&
            FindScrollViewer(root) is { } scrollViewer)
            return new(scrollViewer, directManipulation, wheel);
        return null;
    }

    public void Dispose()
    {
        scrollViewer.DirectManipulationStarted -= directManipulationStarted;
        scrollViewer.RemoveHandler(UIElement.PointerWheelChangedEvent, pointerWheelChanged);
    }

    /// <summary>
    /// Checks the node itself first, then each child in order, returning the first match at any
    /// depth.
    /// </summary>
    private static ScrollViewer FindScrollViewer(DependencyObject node)
    {
        if (node is ScrollViewer scrollViewer)
            return scrollViewer;
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
        {
            var child = FindScrollViewer(VisualTreeHelper.GetChild(node, index));
            if (child is not null)
                return child;
        }
        return null;
    }
}
