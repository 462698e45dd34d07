/*
 * Gives reader controls a placement: at the bottom for the phone layout and at the top for the
 * desktop detail layout.
 */
namespace LanriRix.Maui;

public readonly record struct ReaderPageLayout(ReaderControlsPlacement ControlsPlacement)
{
    public static ReaderPageLayout Phone => new(ReaderControlsPlacement.Bottom);
    public static ReaderPageLayout DesktopDetail => new(ReaderControlsPlacement.Top);
}

public enum ReaderControlsPlacement
{
    Bottom,
    Top,
}
