/*
 * End-to-end tests that start the host as a child process through HostProcess, each with a fresh
 * data folder, and read its printed screens. Documents passed on the command line are imported at
 * start. Commands such as pick, click, type and answer then drive the UI by label. Each test waits
 * for a screen or line showing the result. Where two processes share a data folder, the second one
 * checks what the library kept.
 */
namespace Leggio.Tests;

/// <summary>Jobs 1 to 5 from the start command: the app run by the host, one data folder per test.</summary>
public sealed class HostTests
{
    /// <summary>
    /// Header line of the library page in a printed screen; tests wait for it before acting on a
    /// freshly started host.
    /// </summary>
    const string Library = "[page:flyout] Leggio Voice Reader";

    static string Txt(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    static string Epub(string folder) =>
        TestFiles.Epub(Path.Combine(folder, "viaggio.epub"), "Viaggio in montagna", [("Capitolo primo", ["Partimmo all'alba."])]);

    [Fact]
    public void WindowOpensOnTheLibraryBesideAnEmptyReader()
    {
        using var host = new HostProcess(HostProcess.NewData());
        var screen = host.Screen(s => s.Contains(Library));
        Assert.Contains("label: La libreria è vuota.", screen);
        Assert.Contains("[page:detail] Lettura\n  label: Scegli un libro", screen);
    }

    [Fact]
    public void DocumentsGivenOnTheCommandLineAreListedNewestFirst()
    {
        var data = HostProcess.NewData();
        // The first host is disposed, which sends quit, before the second starts, so the two
        // imports reach the same data folder one after the other.
        using (var first = new HostProcess(data, Txt(data, "nota.txt", "Il mare era calmo.\n\nLe onde arrivavano piano.")))
            first.Screen(s => s.Contains("Libri: 1"));
        using var second = new HostProcess(data, Epub(data));
        var screen = second.Screen(s => s.Contains("Libri: 2"));
        var epub = screen.IndexOf("button: Viaggio in montagna / Italo Svevo", StringComparison.Ordinal);
        // InRange from 0 to the text file's index holds only if the EPUB entry is printed, and
        // printed before the text file imported earlier.
        Assert.InRange(epub, 0, screen.IndexOf("button: nota /", StringComparison.Ordinal));
    }

    [Fact]
    public void AnOpenWindowMeetsTheBetasEndOnItsNextActivation()
    {
        // The host's clock is libfaketime's, read from a file: the real time, then 91 days on, past
        // the end of a beta stamped when it was built.
        var data = HostProcess.NewData();
        // An offset of "+0" starts the host at the real current time.
        var clock = Txt(data, "clock", "+0");
        using var host = new HostProcess(data, new Dictionary<string, string>
        {
            ["LD_PRELOAD"] = Directory.GetDirectories("/usr/lib", "*-linux-gnu")
                .Select(lib => Path.Combine(lib, "faketime", "libfaketime.so.1")).First(File.Exists),
            ["FAKETIME_TIMESTAMP_FILE"] = clock,
            ["FAKETIME_NO_CACHE"] = "1",
            ["DONT_FAKE_MONOTONIC"] = "1",
        }, Txt(data, "nota.txt", "Il mare era calmo."));
        // Waits until the book is open in the detail page and the reader has loaded, so the expiry
        // has to close an open reader.
        host.Screen(s => s.Contains("[page:detail] nota") && s.Contains("webview: https://reader.leggio.invalid/index.html ready"));
        // The clock file changes only after the reader is open. Activation must then show the
        // expiry page with no detail page left.
        File.WriteAllText(clock, "+91d");
        host.Send("activate");
        Assert.DoesNotContain("[page:detail]", host.Screen(s => s.Contains("[page] Versione beta scaduta")));
    }

    [Fact]
    public void SearchFiltersTheLibrary()
    {
        var data = HostProcess.NewData();
        using var host = new HostProcess(data, Txt(data, "nota.txt", "Il mare era calmo."));
        // pick sets the file that the picker returns, and clicking the import button then imports
        // it.
        host.Send("pick " + Epub(data));
        host.Send("click Importa un documento");
        host.Screen(s => s.Contains("Libri: 2"));
        // type fills the field with that label with the text after "=".
        host.Send("type Cerca nella libreria=montagna");
        var screen = host.Screen(s => s.Contains("Risultati: 1"));
        Assert.Contains("button: Viaggio in montagna", screen);
        Assert.DoesNotContain("button: nota", screen);
    }

    [Fact]
    public void DeletingASelectedBookRemovesIt()
    {
        var data = HostProcess.NewData();
        using var host = new HostProcess(data, Txt(data, "nota.txt", "Il mare era calmo."));
        host.Screen(s => s.Contains("Libri: 1"));
        // Modifica switches the library to selection; clicking the title selects it, and the
        // delete button's label counts the selection.
        host.Send("click Modifica");
        host.Send("click nota");
        host.Send("click Elimina i libri selezionati (1)");
        Assert.Contains("nota", host.Line(l => l.StartsWith("[alert] Elimina libri")));
        host.Send("answer Elimina");
        var screen = host.Screen(s => s.Contains("La libreria è vuota."));
        Assert.DoesNotContain("button: nota", screen);
    }

    [Fact]
    public void AFailedImportSaysWhyInAnAlert()
    {
        var data = HostProcess.NewData();
        using var host = new HostProcess(data);
        host.Screen(s => s.Contains(Library));
        host.Send("pick " + Txt(data, "foto.png", "non un documento"));
        host.Send("click Importa un documento");
        Assert.Contains("non supportato", host.Line(l => l.StartsWith("[alert] Importazione non riuscita")));
        host.Send("answer OK");
        // Line searches all output from the start, so the second alert's filter excludes the first
        // message, which would otherwise match again.
        host.Send("pick " + Txt(data, "vuoto.txt", ""));
        host.Send("click Importa un documento");
        Assert.Contains("non contiene testo", host.Line(l => l.StartsWith("[alert]") && !l.Contains("non supportato")));
        Assert.Contains("La libreria è vuota.", host.Screen(s => s.Contains(Library)));
    }
}
