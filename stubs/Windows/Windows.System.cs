// Stand-in for the Windows platform API (Windows.System, Windows.UI.Core, Microsoft.UI.Input), which does not exist off Windows.
namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0,
        Enter = 13,
        Shift = 16,
        Control = 17,
        Menu = 18,
        Escape = 27,
        LeftWindows = 91,
        RightWindows = 92,
    }
}

namespace Windows.UI.Core
{
    [Flags]
    public enum CoreVirtualKeyStates : uint
    {
        None = 0,
        Down = 1,
        Locked = 2,
    }
}

namespace Microsoft.UI.Input
{
    using System.Collections.Concurrent;
    using Windows.System;
    using Windows.UI.Core;

    public static class InputKeyboardSource
    {
        static readonly ConcurrentDictionary<VirtualKey, CoreVirtualKeyStates> states = new();

        /// <summary>A keyboard with no key held, unless the host says otherwise through SetKeyState.</summary>
        public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey virtualKey) =>
            states.TryGetValue(virtualKey, out var state) ? state : CoreVirtualKeyStates.None;

        /// <summary>Stand-in only: the host holds or releases a key.</summary>
        public static void SetKeyState(VirtualKey virtualKey, CoreVirtualKeyStates state) => states[virtualKey] = state;
    }
}
