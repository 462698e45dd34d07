using System;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace LanriRix.Maui;

// XAML does not offer a lower-level event route; keep this scoped to one application panel.
internal sealed class EscapePanel : ContentView
{
  internal Action CloseAction { get; }
  internal EscapePanel(View content, Action close)
  {
    Content = content;
    CloseAction = close;
    // HandlerChanged can fire again after a handler swap; each new platform view gets its own
    // subscription.
    HandlerChanged += (_, _) =>
    {
      if (Handler?.PlatformView is UIElement platform)
        platform.PreviewKeyDown += (_, args) =>
        {
          // Already-handled keys are left alone so an inner control can consume Escape first.
          if (args.Handled || args.Key != VirtualKey.Escape) return;
          args.Handled = true;
          CloseAction();
        };
    };
  }
}
