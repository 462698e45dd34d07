// Stand-in for the Windows platform API (Microsoft.UI.Xaml), which does not exist off Windows.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Microsoft.UI.Xaml
{
    public class DependencyObject
    {
    }

    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name) => Name = name;
        internal string Name { get; }
        public override string ToString() => Name;
    }

    public class RoutedEventArgs
    {
        public RoutedEventArgs() { }
        internal virtual bool IsHandled => false;
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        readonly List<(RoutedEvent Event, Delegate Handler, bool HandledEventsToo)> handlers = [];

        public static RoutedEvent PointerWheelChangedEvent { get; } = new("PointerWheelChanged");

        public event KeyEventHandler? PreviewKeyDown;

        /// <summary>Stand-in only: the visual children VisualTreeHelper walks.</summary>
        public IList<UIElement> VisualChildren { get; } = new List<UIElement>();

        /// <summary>Stand-in only: the options of the last StartBringIntoView call.</summary>
        public BringIntoViewOptions? LastBringIntoViewOptions { get; private set; }

        public void AddHandler(RoutedEvent routedEvent, object handler, bool handledEventsToo)
        {
            lock (handlers) handlers.Add((routedEvent, (Delegate)handler, handledEventsToo));
        }

        public void RemoveHandler(RoutedEvent routedEvent, object handler)
        {
            lock (handlers)
            {
                int index = handlers.FindIndex(entry => entry.Event == routedEvent && Equals(entry.Handler, handler));
                if (index >= 0) handlers.RemoveAt(index);
            }
        }

        /// <summary>
        /// Only records the options here. In WinUI the call asks the element's scrollable ancestors
        /// to scroll it into view; this stub does no scrolling and raises no event.
        /// </summary>
        public void StartBringIntoView(BringIntoViewOptions options) => LastBringIntoViewOptions = options;

        /// <summary>Stand-in only: raises a routed event added through AddHandler on this element.</summary>
        public void RaiseRoutedEvent(RoutedEvent routedEvent, RoutedEventArgs args)
        {
            (RoutedEvent Event, Delegate Handler, bool HandledEventsToo)[] current;
            lock (handlers) current = handlers.Where(entry => entry.Event == routedEvent).ToArray();
            foreach (var entry in current)
                if (entry.HandledEventsToo || !args.IsHandled)
                    entry.Handler.DynamicInvoke(this, args);
        }

        /// <summary>Stand-in only: a key press reaching this element; returns whether a handler handled it.</summary>
        public bool RaisePreviewKeyDown(VirtualKey key)
        {
            var args = new KeyRoutedEventArgs(key);
            PreviewKeyDown?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>The laid-out width; settable here by the host, which does the layout.</summary>
        public double ActualWidth { get; set; }
    }

    public sealed class BringIntoViewOptions
    {
        public bool AnimationDesired { get; set; } = true;
        public double VerticalAlignmentRatio { get; set; } = double.NaN;
        public global::Windows.Foundation.Rect? TargetRect { get; set; }
    }

    /// <summary>The platform view of a MAUI window.</summary>
    public class Window
    {
        static long nextHandle = 0x10000;

        /// <summary>
        /// The handle is a process-wide counter value, distinct for each window. It is not a real
        /// window handle, whereas in WinUI it is the HWND of the window the system created.
        /// </summary>
        public Window() => Handle = new IntPtr(Interlocked.Increment(ref nextHandle));

        internal IntPtr Handle { get; }

        public AppWindow AppWindow { get; } = new();
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public sealed class KeyRoutedEventArgs : RoutedEventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key) => Key = key;
        public VirtualKey Key { get; }
        public bool Handled { get; set; }
        internal override bool IsHandled => Handled;
    }

    public sealed class PointerRoutedEventArgs : RoutedEventArgs
    {
        /// <summary>Stand-in: the host builds one to raise a pointer event.</summary>
        public PointerRoutedEventArgs() { }
        public bool Handled { get; set; }
        internal override bool IsHandled => Handled;
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) =>
            reference is UIElement element ? element.VisualChildren.Count : 0;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) =>
            reference is UIElement element
                ? element.VisualChildren[childIndex]
                : throw new ArgumentOutOfRangeException(nameof(childIndex));
    }
}
