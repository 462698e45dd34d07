// Stand-in for the Windows platform API (Microsoft.UI.Dispatching, Microsoft.UI.Windowing, WinRT.Interop), which does not exist off Windows.
namespace Microsoft.UI.Dispatching
{
    /// <summary>Present so the namespace the app imports exists; the app calls none of its members.</summary>
    public sealed class DispatcherQueue
    {
        DispatcherQueue() { }
    }
}

namespace Microsoft.UI.Windowing
{
    public sealed class AppWindow
    {
        internal AppWindow() { }

        /// <summary>Stand-in only: the icon path last given to SetIcon.</summary>
        public string? IconPath { get; private set; }

        public void SetIcon(string iconPath) => IconPath = iconPath;
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) =>
            target is Microsoft.UI.Xaml.Window window
                ? window.Handle
                : throw new ArgumentException("Not a window.", nameof(target));
    }
}
