using Leggio.VoiceServer;

namespace Leggio.Tests;

/// <summary>
/// Jobs 13 to 15 from the start command, with the voice catalog server stand-in running in the test
/// on a free port: the catalog refreshed from it, a voice installed, measured and read aloud.
/// </summary>
public sealed class VoiceTests
{
    static (VoiceCatalogServer Server, Dictionary<string, string> Environment) Serve(VoiceFolderOptions? options = null)
    {
        var root = Directory.CreateTempSubdirectory("leggio-voices-").FullName;
        VoiceFolder.Make(root, options);
        var server = new VoiceCatalogServer(root);
        return (server, new() { ["LEGGIO_VOICE_SERVER"] = server.Address.ToString() });
    }

    static HostProcess OpenVoices(Dictionary<string, string> environment)
    {
        var host = new HostProcess(HostProcess.NewData(), environment);
        host.Send("click Impostazioni");
        host.Send("click Voci");
        host.Screen(s => s.Contains("label: Voci di sistema"));
        return host;
    }

    [Fact]
    public void RefreshListsTheServersVoicesRefusesABrokenOneAndDiscouragesASlowOne()
    {
        var (server, environment) = Serve(new() { Broken = true });
        environment["LEGGIO_STUB_TTS_REALTIME"] = "1.0";
        using var _ = server;
        using var host = OpenVoices(environment);
        // The broken voice is listed by the server only, not by the bundled index.
        var screen = host.Screen(s => s.Contains("button: Scarica Prova Piper guasta"));
        Assert.Contains("button: Scarica Prova Pocket", screen);
        Assert.Contains("button: Scarica Prova Kokoro", screen);
        host.Send("click Scarica Prova Piper guasta");
        Assert.Equal("[alert] Voce non disponibile: L'archivio della voce non è valido. [OK]", host.Line(l => l.StartsWith("[alert]")));
        host.Send("answer OK");
        host.Screen(s => s.Contains("button: Riprova a scaricare Prova Piper guasta"));
        // The engine here makes speech only as fast as it plays: the performance check discourages the voice.
        host.Send("click Scarica Prova Piper");
        host.Screen(s => s.Contains("label: Questo dispositivo non è abbastanza veloce per questa voce."));
    }

    [Fact]
    public void WithTheServerDownTheBundledIndexIsListed()
    {
        using var host = OpenVoices(new() { ["LEGGIO_VOICE_SERVER"] = $"http://127.0.0.1:{Leggio.SupportServer.SupportReportServer.FreePort()}/" });
        var screen = host.Screen(s => s.Contains("button: Scarica Prova Piper"));
        Assert.DoesNotContain("guasta", screen);
        Assert.DoesNotContain("[alert]", screen);
    }

    [Fact]
    public void ResettingTheBooksVoiceSettingsLeavesNoLanguageOfItsOwn()
    {
        var data = HostProcess.NewData();
        using (var host = SpeechTests.Reader(data: data))
        {
            host.Send("click Voce e velocità");
            host.Send("type Lingua=en");
            host.Screen(s => s.Contains("picker: Lingua = en"));
            host.Send("click Ripristina");
            host.Screen(s => s.Contains("picker: Lingua = it"));
        }
        Assert.DoesNotContain(".language\"", File.ReadAllText(Path.Combine(data, "preferences.json")));
    }

    [Fact]
    public void AnInstalledPiperVoiceReadsTheBookAloud()
    {
        var (server, environment) = Serve();
        using var _ = server;
        var data = HostProcess.NewData();
        using var host = SpeechTests.Reader(environment, data);
        host.Send("click Voce e velocità");
        host.Send("click Scarica Prova Piper");
        // Installed, then measured: this machine keeps up with it.
        host.Screen(s => s.Contains("button: Prova Piper. Piper. Installata. Non selezionato\n"));
        host.Send("click Prova Piper");
        host.Screen(s => s.Contains("button: Prova Piper. Piper. Installata. Selezionato"));
        host.Send("click Chiudi le voci");
        host.Send("click Leggi");
        host.Line(l => l.StartsWith(SpeechTests.Media("Playing")));
        // Piper gives no word timing: the whole sentence is highlighted as it is spoken.
        host.Line(l => l.Contains($"(spoken: {SpeechTests.Paragraph(1)} ["));
        host.Screen(s => SpeechTests.Shown(s) >= 3);
        host.Send("click Pausa");
        host.Screen(s => s.Contains("button: Leggi"));
        var log = File.ReadAllText(Path.Combine(data, "AppData", "playback.log"));
        Assert.Contains("event=voice.performance.finish", log);
        Assert.Contains("supported=True", log);
        Assert.Contains("event=windows.pcm.opened", log);
    }
}
