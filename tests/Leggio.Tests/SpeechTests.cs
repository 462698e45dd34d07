using System.Text.RegularExpressions;

namespace Leggio.Tests;

/// <summary>
/// Jobs 11 and 12 from the start command: a book read aloud with a system voice (the Windows
/// synthesizer and media player stand-ins, media time at three times real time), and the system
/// media keys pressed through the host.
/// </summary>
public sealed class SpeechTests
{
    const string Page = "webview: https://reader.leggio.invalid/index.html ready";

    internal static string Paragraph(int number) => $"Il paragrafo numero {number} racconta la salita.";

    /// <summary>A book opened in the reader: its heading is paragraph 1 of 13, then paragraphs 1 to 12.</summary>
    internal static HostProcess Reader(Dictionary<string, string>? environment = null, string? data = null)
    {
        data ??= HostProcess.NewData();
        var book = TestFiles.Epub(Path.Combine(data, "salita.epub"), "La salita",
            [("Capitolo primo", Enumerable.Range(1, 12).Select(Paragraph).ToArray())]);
        environment ??= new();
        environment["LEGGIO_MEDIA_TIMESCALE"] = "3";
        var host = new HostProcess(data, environment, book);
        host.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(1)));
        return host;
    }

    internal static string Media(string status) => $"[media] media controls: on, {status}, Music \"La salita\" by \"Italo Svevo\"";

    /// <summary>The paragraph the reader's slider shows (0 on a screen with no slider).</summary>
    internal static int Shown(string screen) =>
        Regex.Match(screen, @"slider: Paragrafo (\d+) di 13") is { Success: true } slider ? int.Parse(slider.Groups[1].Value) : 0;

    [Fact]
    public void PlayReachesPlayingAndAdvancesPastTheFirstParagraph()
    {
        var data = HostProcess.NewData();
        using var host = Reader(data: data);
        host.Send("click Leggi");
        host.Line(l => l.StartsWith(Media("Changing")));
        host.Line(l => l.StartsWith(Media("Playing")));
        // The spoken sentence and one of its words are highlighted on the page, then the next paragraph's.
        host.Line(l => l.Contains($"(spoken: {Paragraph(1)} ["));
        // Between paragraphs the button shows Leggi for a moment while the next one is prepared.
        host.Screen(s => Shown(s) >= 4 && s.Contains("button: Pausa"));
        // The page settles superseded operations too; that is no script failure.
        Assert.DoesNotContain("reader.web.script.failed", File.ReadAllText(Path.Combine(data, "AppData", "playback.log")));
    }

    [Fact]
    public void PauseHoldsThePositionAndPlayResumes()
    {
        using var host = Reader();
        host.Send("click Leggi");
        host.Screen(s => Shown(s) >= 3);
        host.Send("click Pausa");
        host.Line(l => l.StartsWith(Media("Paused")));
        var paused = Shown(host.Screen(s => s.Contains("button: Leggi")));
        Thread.Sleep(2000); // more than one paragraph's speech at this pace
        Assert.Equal(paused, Shown(host.Screen(_ => true)));
        host.Send("click Leggi");
        host.Screen(s => s.Contains("button: Pausa") && Shown(s) > paused);
    }

    [Fact]
    public void MediaKeysReachTheReader()
    {
        using var host = Reader();
        // Stopped, the controls offer play but not pause.
        host.Line(l => l.StartsWith(Media("Stopped")) && l.EndsWith("buttons: play previous next"));
        host.Send("media pause");
        host.Line(l => l == "[host] media: no media controls take \"pause\"");
        host.Send("media next");
        host.Screen(s => s.Contains("slider: Paragrafo 2 di 13"));
        host.Send("media play");
        host.Line(l => l.StartsWith(Media("Playing")));
        host.Screen(s => s.Contains("button: Pausa") && Shown(s) >= 3);
        host.Send("media pause");
        host.Line(l => l.StartsWith(Media("Paused")));
        host.Screen(s => s.Contains("button: Leggi"));
    }
}
