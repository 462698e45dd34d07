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
        // The media stand-ins: LEGGIO_MEDIA_TIMESCALE plays media faster than real time; what the
        // system media controls show is printed when it changes (raised under the app's lock: print only).
        if (double.TryParse(Environment.GetEnvironmentVariable("LEGGIO_MEDIA_TIMESCALE"), System.Globalization.CultureInfo.InvariantCulture, out var scale) && scale > 0)
            Windows.Media.Playback.MediaPlayer.TimeScale = scale;
        Windows.Media.SystemMediaTransportControls.Changed += controls =>
        {
            if (Windows.Media.SystemMediaTransportControls.ForWindows.Contains(controls)) Output.Line("[media] " + controls);
        };
        // What a system voice is given to speak, one line per synthesis.
        Windows.Media.SpeechSynthesis.SpeechSynthesizer.Synthesizing += (voice, text) => Output.Line($"[speech] {voice.DisplayName}: {Output.OneLine(text)}");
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
