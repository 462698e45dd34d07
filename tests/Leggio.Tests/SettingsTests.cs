/*
 * Drives the app through HostProcess to check two settings features: a chosen app icon survives a
 * restart, and a support report carrying the playback log reaches a local SupportReportServer or,
 * when nothing answers, shows a failure label. OpenSupport starts a host with the server address
 * in its environment, waits for the library page, then walks Impostazioni and Assistenza until the
 * send button is on screen. Each test creates its own data folder, so the log and preference files
 * it reads afterwards come only from that run.
 */
using System.Text.Json;
using Leggio.SupportServer;

namespace Leggio.Tests;

/// <summary>Job 16 from the start command: the settings page's app icon and support report.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Waiting for this text first means clicks are sent only once the library page is on screen.
    /// </summary>
    const string Library = "[page:flyout] Leggio Voice Reader";

    static HostProcess OpenSupport(string data, string server)
    {
        var host = new HostProcess(data, new Dictionary<string, string> { ["LEGGIO_SUPPORT_SERVER"] = server });
        host.Screen(s => s.Contains(Library));
        host.Send("click Impostazioni");
        host.Send("click Assistenza");
        host.Screen(s => s.Contains("button: Invia la segnalazione"));
        return host;
    }

    [Fact]
    public void AChosenAppIconIsKeptAcrossARestart()
    {
        var data = HostProcess.NewData();
        // This first host is disposed at the end of the block, before the second one starts on the
        // same data folder, so the restart reads whatever the first run saved.
        using (var host = new HostProcess(data))
        {
            Assert.Contains("(icon book_face_blue.ico)", host.Screen(s => s.Contains(Library)));
            host.Send("click Impostazioni");
            var settings = host.Screen(s => s.Contains("button: Assistenza"));
            // Sync is not offered on this build: no account tab.
            Assert.DoesNotContain("button: Account", settings);
            host.Send("click Icona dell'app");
            host.Send("click Icona 3");
            // The wait needs both the new title icon and the selected state on the third choice.
            host.Screen(s => s.Contains("(icon book_red_blue.ico)") && s.Contains("button: Icona 3. Selezionato"));
        }
        using var restarted = new HostProcess(data);
        // StartsWith ties the new icon to the screen's title line, not just to any line.
        Assert.StartsWith("[screen] Leggio Voice Reader (icon book_red_blue.ico)", restarted.Screen(s => s.Contains(Library)));
    }

    [Fact]
    public void ASupportReportReachesTheServerWithTheLog()
    {
        var data = HostProcess.NewData();
        using var server = new SupportReportServer(Path.Combine(data, "reports"));
        using var host = OpenSupport(data, server.Address.ToString());
        host.Send("type Descrivi=la voce si ferma");
        host.Send("click Invia la segnalazione");
        Assert.Contains("Segnalazione inviata", host.Line(l => l.StartsWith("[alert] Assistenza")));

        // Assert.Single also fails if the server wrote more than one report.
        var report = Assert.Single(Directory.GetFiles(server.Root, "*.json"));
        using var json = JsonDocument.Parse(File.ReadAllBytes(report));
        var log = json.RootElement.GetProperty("log").GetString()!;
        // The sent part of the log was acknowledged: kept aside as .previous, the log begun anew.
        var sent = File.ReadAllText(Path.Combine(data, "AppData", "playback.log.previous"));
        Assert.Contains("event=log.header", sent);
        // The report's log begins with exactly the text kept in .previous, so everything that was
        // sent was set aside.
        Assert.StartsWith(sent, log);
        Assert.Contains("event=support.comment text=\"la voce si ferma\"", log);
        // The fresh playback.log must not repeat the sent text.
        Assert.DoesNotContain(sent, File.ReadAllText(Path.Combine(data, "AppData", "playback.log")));
    }

    [Fact]
    public void ASendToAServerThatIsDownReportsFailure()
    {
        var data = HostProcess.NewData();
        // No server is started on this port, so the send cannot connect.
        using var host = OpenSupport(data, $"http://127.0.0.1:{SupportReportServer.FreePort()}/");
        host.Send("click Invia la segnalazione");
        host.Screen(s => s.Contains("label: Invio non riuscito. Riprova più tardi."));
        // With no acknowledgement, the log is not rotated, so .previous never appears.
        Assert.False(File.Exists(Path.Combine(data, "AppData", "playback.log.previous")));
    }
}
