/*
 * End-to-end tests of the reader's tools over a two-chapter EPUB: the chapter index, search in the
 * book, bookmarks and notes, and reading a selection aloud. Open starts the host with the book
 * plus any extra command-line arguments, and returns only once the reader shows book paragraph 1;
 * the caller disposes the host. Positions come from the slider label, which counts from 1 over 62
 * reader paragraphs with both headings included. A second host on the same data folder checks what
 * was saved.
 */
namespace Leggio.Tests;

/// <summary>Jobs 7 to 10 from the start command: the reader's chapter index, search, bookmarks and notes, text selection.</summary>
public sealed class ReaderToolsTests
{
    const string Page = "webview: https://reader.leggio.invalid/index.html ready";

    static string Paragraph(int number) => $"Il paragrafo numero {number} racconta la salita.";

    /// <summary>Two chapters: reader paragraphs 0 and 31 are their headings, 1-30 and 32-61 their text.</summary>
    static HostProcess Open(string data, params string[] more)
    {
        var book = TestFiles.Epub(Path.Combine(data, "salita.epub"), "La salita", [
            ("Capitolo primo", Enumerable.Range(1, 30).Select(Paragraph).ToArray()),
            ("Capitolo secondo", Enumerable.Range(31, 30).Select(Paragraph).ToArray())]);
        // The collection expression passes the book first and then any extra arguments, all as
        // command-line documents.
        var host = new HostProcess(data, [book, .. more]);
        host.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(1)));
        return host;
    }

    [Fact]
    public void TheChapterIndexMovesTheReaderAndIsOffForABookWithout()
    {
        var data = HostProcess.NewData();
        var txt = Path.Combine(data, "nota.txt");
        File.WriteAllText(txt, "Il mare era calmo.");
        using var host = Open(data);
        host.Send("click Indice dei capitoli");
        host.Send("click Capitolo secondo");
        // The second heading is reader paragraph 31, shown as "Paragrafo 32 di 62". The wait also
        // requires the modal to be gone, so the index closes after the jump.
        var screen = host.Screen(s => s.Contains("slider: Paragrafo 32 di 62.") && s.Contains("text: Capitolo secondo\n"));
        Assert.DoesNotContain("[page:modal]", screen);
        host.Send("pick " + txt);
        host.Send("click Importa un documento");
        host.Send("click nota");
        // For the single-chapter text file the index button is disabled and its label changes.
        host.Screen(s => s.Contains("[page:detail] nota") && s.Contains("button: Indice dei capitoli non disponibile (disabled)"));
    }

    [Fact]
    public void SearchListsMatchesAndJumpsToOne()
    {
        using var host = Open(HostProcess.NewData());
        host.Send("click Cerca nel libro");
        host.Send("type Cerca nel libro=numero 25");
        host.Send("enter Cerca nel libro");
        // Texts run only from 1 to 60, so "numero 25" matches paragraph 25 alone and the count is
        // 1.
        Assert.Contains($"button: {Paragraph(25)}. ", host.Screen(s => s.Contains("label: Risultati: 1")));
        host.Send("click " + Paragraph(25));
        // Book paragraph 25 is reader paragraph 25, shown as "Paragrafo 26".
        host.Screen(s => s.Contains("slider: Paragrafo 26 di 62.") && s.Contains("text: " + Paragraph(25)) && !s.Contains("[page:modal]"));
        host.Send("click Cerca nel libro");
        host.Send("type Cerca nel libro=ghiacciaio");
        host.Send("enter Cerca nel libro");
        // A word found in no paragraph gives zero results, and the field still shows the query.
        host.Screen(s => s.Contains("search: Cerca nel libro = \"ghiacciaio\"") && s.Contains("label: Risultati: 0"));
    }

    [Fact]
    public void BookmarksAndNotesAreKeptEditedAndDeleted()
    {
        var data = HostProcess.NewData();
        using (var first = Open(data))
        {
            first.Send("type Paragrafo=20");
            first.Send("click Segnalibri");
            first.Send("click Aggiungi");
            // An empty name disables Salva, so a bookmark cannot be saved without a name.
            first.Send("type Nome del segnalibro=");
            first.Screen(s => s.Contains("Nome del segnalibro = \"\"") && s.Contains("Salva (disabled)"));
            first.Send("type Nome del segnalibro=Vetta");
            first.Send("click Salva");
            // The bookmark is on reader paragraph 20 and is listed as paragraph 21, matching the
            // 1-based slider.
            first.Screen(s => s.Contains("button: Segnalibro · paragrafo 21. Vetta"));
            first.Send("click Chiudi");
            first.Screen(s => !s.Contains("[page:modal]"));
            first.Send("click Note");
            first.Send("click Aggiungi");
            first.Send("type Testo della nota=Bella vista");
            first.Send("click Salva");
            first.Screen(s => s.Contains("button: Nota. Bella vista"));
        }
        using var second = new HostProcess(data);
        second.Send("click La salita");
        second.Screen(s => s.Contains(Page) && s.Contains("slider: Paragrafo 21 di 62."));
        // Moving to paragraph 0 first shows that the note is still listed away from where it was
        // added.
        second.Send("type Paragrafo=0");
        second.Send("click Note");
        second.Screen(s => s.Contains("button: Nota. Bella vista"));
        second.Send("click Chiudi");
        second.Screen(s => !s.Contains("[page:modal]"));
        second.Send("click Segnalibri");
        // The edit button is labelled with the bookmark's name. After renaming, the bookmark still
        // leads to "Paragrafo 21".
        second.Send("click Modifica. Segnalibro. Vetta");
        second.Send("type Nome del segnalibro=Cima");
        second.Send("click Salva");
        second.Send("click Segnalibro · paragrafo 21. Cima");
        second.Screen(s => s.Contains("slider: Paragrafo 21 di 62.") && !s.Contains("[page:modal]"));
        second.Send("click Segnalibri");
        second.Send("click Elimina. Segnalibro. Cima");
        // Deleting asks for confirmation in an alert, and answering Elimina confirms it.
        second.Line(l => l.StartsWith("[alert] Elimina: Eliminare questo elemento?"));
        second.Send("answer Elimina");
        Assert.DoesNotContain("Cima", second.Screen(s => s.Contains("label: Nessun segnalibro in questo libro.")));
    }

    [Fact]
    public void PlayingInSelectionModeSpeaksTheSelectedText()
    {
        using var host = Open(HostProcess.NewData());
        host.Send("click Selezione del testo");
        // select selects that text in the reader page. Leggi then speaks only the selection, as
        // the [speech] line's ending shows.
        host.Send("select paragrafo numero 3 racconta la salita");
        host.Send("click Leggi");
        Assert.EndsWith(": paragrafo numero 3 racconta la salita", host.Line(l => l.StartsWith("[speech]")));
        // Matches the indented line exactly. Pausa appears while speech runs, and the later wait
        // for Leggi shows that playback ended.
        host.Line(l => l == "  button: Pausa");
        host.Screen(s => s.Contains("button: Leggi\n"));
    }
}
