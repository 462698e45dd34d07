/*
 * Tests the Mojibake library's Text API. Fix repairs UTF-8 text that was decoded with a legacy
 * code page. FixAndExplain also returns the steps taken and the badness before and after.
 * LooksLikeMojibake and Badness judge text without changing it. Garble produces the damage by
 * encoding to UTF-8 and decoding with another code page, for which the static constructor
 * registers the code-page provider.
 */
using System.Text;
using Mojibake;

namespace Leggio.Tests;

public class MojibakeTests
{
    static MojibakeTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Example: "é" is two UTF-8 bytes, which Windows-1252 decodes as the two characters "Ã©".
    /// </summary>
    private static string Garble(string text, int codePage) =>
        Encoding.GetEncoding(codePage).GetString(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void FixRepairsUtf8ReadAsWindows1252AndLeavesGoodTextAlone()
    {
        const string original = "Perché è già così “bello” — sì.";
        var garbled = Garble(original, 1252);
        Assert.NotEqual(original, garbled);
        Assert.Equal(original, Text.Fix(garbled));
        // Same checks reference identity: text that needs no repair comes back as the very same
        // string instance.
        Assert.Same(original, Text.Fix(original));
    }

    [Fact]
    public void FixRepairsC1ControlsUnlessTheOptionsLeaveThemAlone()
    {
        // UTF-8 read as Latin-1 leaves C1 controls where Windows-1252 has punctuation.
        Assert.Equal("l’albero", Text.Fix(Garble("l’albero", 28591)));
        // Lone C1 controls meant as Windows-1252 quotes.
        const string c1 = "\u0093citazione\u0094";
        Assert.Equal("“citazione”", Text.Fix(c1));
        // With EncodingOnly the lone C1 controls are left as they are.
        Assert.Equal(c1, Text.Fix(c1, FixOptions.EncodingOnly));
    }

    [Fact]
    public void FixAndExplainListsItsSteps()
    {
        var result = Text.FixAndExplain("Ã¨ lâ€™ora", new FixOptions { UnescapeHtml = true, FixLatinLigatures = true });
        Assert.Equal("è l’ora", result.Text);
        Assert.True(result.Changed);
        // The repair is exactly one encode with the sloppy Windows-1252 codec followed by one
        // decode as UTF-8.
        Assert.Equal([new FixStep("encode", "sloppy-windows-1252"), new FixStep("decode", "utf-8")], result.Steps);
        Assert.True(result.OriginalBadness > result.FixedBadness);

        var other = Text.FixAndExplain("&lt;ﬁne&gt;\u001b[31m!", new FixOptions
        {
            UnescapeHtml = true, FixLatinLigatures = true, RemoveTerminalEscapes = true,
        });
        Assert.Equal("<fine>!", other.Text);
        // Each option that acts adds one step, named in its Parameter, in this order.
        Assert.Equal(["unescape_html", "fix_latin_ligatures", "remove_terminal_escapes"], other.Steps.Select(step => step.Parameter));
    }

    [Fact]
    public void FixUnwindsNestedMojibakeAndGarbledRunsInsideCorrectText()
    {
        const string nested = "Città più bella";
        var thrice = Text.FixAndExplain(Garble(Garble(Garble(nested, 1252), 1252), 1252));
        Assert.Equal(nested, thrice.Text);
        // Three layers of garbling take six steps, one encode and one decode per layer.
        Assert.Equal(6, thrice.Steps.Count);

        const string mixed = "Il caffè è buono, ma Perché è già così?";
        var runs = Text.FixAndExplain("Il caffè è buono, ma " + Garble("Perché è già così?", 1252));
        Assert.Equal(mixed, runs.Text);
        Assert.Equal([new FixStep("encode", "latin-1"), new FixStep("decode", "utf-8")], runs.Steps);
        // The entities are unescaped first. &Atilde;&copy; then forms a garbled "é" that is
        // repaired, while &eacute; already gives a correct one.
        Assert.Equal("Perché no? café", Text.Fix("Perch&Atilde;&copy; no? caf&eacute;", new FixOptions { UnescapeHtml = true }));
        Assert.Same(mixed, Text.Fix(mixed));
    }

    [Fact]
    public void LooksLikeMojibakeAndBadnessTellBadFromGood()
    {
        Assert.True(Text.LooksLikeMojibake("cittÃ  lâ€™isola"));
        Assert.False(Text.LooksLikeMojibake("città l’isola"));
        Assert.True(Text.Badness("cittÃ  lâ€™isola") > 0);
        Assert.Equal(0, Text.Badness("città l’isola"));
    }
}
