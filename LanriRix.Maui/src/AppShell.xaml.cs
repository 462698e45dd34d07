/*
 * Builds the shell and places one MainPage, created with three null arguments, into
 * LibraryContent.
 */
namespace LanriRix.Maui;

public partial class AppShell : Shell
{
    internal MainPage Library { get; }
    public AppShell()
    {
        InitializeComponent();
        Library = new(null, null, null);
        LibraryContent.Content = Library;
    }
}
