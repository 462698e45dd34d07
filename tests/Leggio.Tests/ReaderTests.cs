/*
 * End-to-end tests of the reader page. Each starts the host with a one-chapter EPUB, waits until
 * the web view reports the page ready and a paragraph is shown, and reads the position from the
 * slider label. The slider counts from 1 over 41 reader paragraphs, heading included, so book
 * paragraph n shows as "Paragrafo n+1". The restore test runs three host processes in turn on one
 * data folder.
 */
namespace Leggio.Tests;

/// <summary>Job 6 from the start command: a book read in the reader page, which chromium renders behind the WebView.</summary>
public sealed class ReaderTests
{
    /// <summary>
    /// Line printed once the reader page has loaded; waiting for it keeps commands from arriving
    /// before the reader exists.
    /// </summary>
    const string Page = "webview: https://reader.leggio.invalid/index.html ready";

    static string Paragraph(int number) => $"Il paragrafo numero {number} racconta la salita verso il rifugio.";

    /// <summary>One chapter: its heading is paragraph 0 of the reader, then paragraphs 1 to 40.</summary>
    static string Book(string data) => TestFiles.Epub(Path.Combine(data, "salita.epub"), "La salita",
        [("Capitolo primo", Enumerable.Range(1, 40).Select(Paragraph).ToArray())]);

    [Fact]
    public void ABookOpensOnItsFirstParagraphs()
    {
        var data = HostProcess.NewData();
        using var host = new HostProcess(data, Book(data));
        // The first text paragraph, shown together with the page, means the reader opened at the
        // start of the book.
        var screen = host.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(1)));
        Assert.Contains("[page:detail] La salita", screen);
        Assert.Contains("slider: Paragrafo 1 di 41.", screen);
        Assert.Contains("text: Capitolo primo\n", screen);
    }

    [Fact]
    public void NextParagraphMovesTheReadingPosition()
    {
        var data = HostProcess.NewData();
        using var host = new HostProcess(data, Book(data));
        host.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(1)));
        host.Send("click Paragrafo successivo");
        host.Send("click Paragrafo successivo");
        // Two clicks from "Paragrafo 1" give "Paragrafo 3".
        Assert.Contains(Page, host.Screen(s => s.Contains("slider: Paragrafo 3 di 41.")));
    }

    [Fact]
    public void TheReadingPositionIsRestoredWhenTheBookIsOpenedAgain()
    {
        var data = HostProcess.NewData();
        using (var first = new HostProcess(data, Book(data)))
        {
            first.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(1)));
            // Setting the slider to 20 shows "Paragrafo 21 di 41" and book paragraph 20.
            first.Send("type Paragrafo=20");
            first.Screen(s => s.Contains("slider: Paragrafo 21 di 41.") && s.Contains("text: " + Paragraph(20)));
            first.Send("click Segnalibri");
            first.Send("click Aggiungi");
            first.Send("type Nome del segnalibro=Vetta");
            first.Send("click Salva");
            first.Send("click Chiudi");
            // Waits for the modal to close so that the next click reaches the detail page.
            first.Screen(s => s.Contains("button: Segnalibri") && !s.Contains("[page:modal]"));
            first.Send("click Cerca nel libro");
            first.Send("type Cerca nel libro=numero 35");
            first.Send("enter Cerca nel libro");
            // A search result button is labelled with its paragraph's text; book paragraph 35
            // shows as "Paragrafo 36".
            first.Send("click " + Paragraph(35));
            first.Screen(s => s.Contains("slider: Paragrafo 36 di 41.") && !s.Contains("[page:modal]"));
        }
        using (var second = new HostProcess(data))
        {
            // A jump to a search result is kept, and so is a jump to a bookmark.
            second.Send("click La salita");
            // The condition excludes paragraph 1, so a screen printed before the saved position is
            // applied does not match.
            var screen = second.Screen(s => s.Contains(Page) && s.Contains("text: Il paragrafo") && !s.Contains("text: " + Paragraph(1)));
            Assert.Contains("slider: Paragrafo 36 di 41.", screen);
            second.Send("click Segnalibri");
            second.Send("click Segnalibro · paragrafo 21. Vetta");
            second.Screen(s => s.Contains("slider: Paragrafo 21 di 41.") && !s.Contains("[page:modal]"));
        }
        // The bookmark jump made by the second host is now the saved position.
        using var third = new HostProcess(data);
        third.Send("click La salita");
        Assert.Contains("slider: Paragrafo 21 di 41.", third.Screen(s => s.Contains(Page) && s.Contains("text: " + Paragraph(20))));
    }
}
