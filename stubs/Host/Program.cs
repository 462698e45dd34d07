// Stand-in for the MAUI Windows platform: the host's entry. The command line is left as Windows
// passes it (the app reads a document from Environment.GetCommandLineArgs()[1]); the data folder
// comes from LEGGIO_DATA.
namespace Leggio.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        Output.TakeTerminal();
        var data = Environment.GetEnvironmentVariable("LEGGIO_DATA") is { Length: > 0 } given
            ? Path.GetFullPath(given)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Leggio");
        Directory.CreateDirectory(data);
        Output.Line("[host] data folder " + data);
        var ui = new UiThread();
        Essentials.Install(data, ui);
        WebViews.Install(ui);
        ui.Invoke(() => { AppHost.Launch(); return 0; });
        Screen.Start(ui);
        var code = new Commands(ui).Run(Console.In);
        Environment.Exit(code);
        return code;
    }
}
