/*
 * Checks the shipped text resources against the app's source code, which is read from disk rather
 * than loaded. One test collects every UiText key the code names and checks each against its
 * Italian text and its callers' value counts. The other runs speech preparation and web-address
 * detection on one Italian sentence.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using LanriRix.Maui;

namespace Leggio.Tests;

public class ResourceTests
{
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it");

    /// <summary>
    /// The path before the first "/tests/" is taken as the repository root: a parent folder of
    /// /r/tests/Leggio.Tests/bin/Debug/net8.0 gives /r/LanriRix.Maui/src.
    /// </summary>
    private static string Source => Path.Combine(
        Directory.GetParent(AppContext.BaseDirectory)!.FullName.Split("/tests/")[0], "LanriRix.Maui", "src");

    /// <summary>
    /// Every UiText property and every key the code passes to UiText.Get has an Italian text, and
    /// each UiText.Format call formats its text with the number of values it passes.
    /// </summary>
    [Fact]
    public void EveryUiTextResolvesInItalianAndFormatsWithItsCallersValues()
    {
        var code = string.Concat(Directory.EnumerateFiles(Source, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        var keys = typeof(UiText).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => p.Name)
            .Concat(Regex.Matches(code, @"UiText\.Get\(""(\w+)""").Select(m => m.Groups[1].Value)).Distinct().ToList();
        // A floor on the count, so that a wrong folder or a regex that finds nothing fails here
        // instead of passing with no checks.
        Assert.True(keys.Count > 200);
        foreach (var key in keys)
            Assert.False(string.IsNullOrWhiteSpace(UiText.Get(key, Italian)), key);
        // UiText.Format(UiText.Key, a, b): the values are the commas at the call's top level.
        foreach (Match call in Regex.Matches(code, @"UiText\.Format\(\s*UiText\.(?:Get\(""(\w+)""\)|(\w+))((?:[^()]|\((?:[^()]|\([^()]*\))*\))*)\)"))
        {
            // Only commas outside parentheses count, so the tail ", a, Max(b, c)" gives values =
            // 2.
            int depth = 0, values = 0;
            foreach (var c in call.Groups[3].Value)
                (depth, values) = c switch { '(' => (depth + 1, values), ')' => (depth - 1, values), ',' when depth == 0 => (depth, values + 1), _ => (depth, values) };
            var key = call.Groups[1].Value + call.Groups[2].Value;
            var text = UiText.Get(key, Italian);
            // The highest placeholder index plus one: "{0} di {1}" gives 2, and a text with no
            // placeholder gives 0.
            var used = Regex.Matches(text, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
            Assert.True(used == values, $"{key} uses {used} values, callers pass {values}");
            // Formatting with that many dummy values makes a malformed format string throw.
            _ = string.Format(Italian, text, Enumerable.Repeat<object>(0.5, values).ToArray());
        }
    }

    [Fact]
    public void SpeechPreparationAppliesTheShippedRulesToItalian()
    {
        const string text = "Il treno corre a 300 km/h, lo dice l'ISTAT su www.istat.it oggi.";
        var spoken = SpeechText.Prepare(text, "it-IT").Spoken;
        Assert.Contains("300 chilometri", spoken);
        Assert.DoesNotContain("ISTAT", spoken);
        var address = Assert.Single(Espeak.PocketTts.PocketWebAddresses.Ranges(text));
        Assert.Equal("www.istat.it", text[address.Begin..address.End]);
        // An unknown suffix is no web address.
        Assert.Empty(Espeak.PocketTts.PocketWebAddresses.Ranges("Vedi il file leggimi.zzz oggi."));
    }
}
