using System.Text;

namespace LanriRix.Maui;

/// <summary>Shared word definition for reading history; engine punctuation and pronunciation do not change it.</summary>
public static class ReadingWordCount
{
    /// <summary>Counts maximal runs of letters and digits, including characters outside the BMP.</summary>
    public static int Count(string text)
    {
        int count = 0; bool inWord = false;
        // Runes keep surrogate pairs whole, so a supplementary letter counts once. Every other
        // character splits words, so "don't" counts as 2.
        foreach (Rune rune in text.EnumerateRunes())
        {
            bool letterOrDigit = Rune.IsLetterOrDigit(rune);
            if (letterOrDigit && !inWord) count++;
            inWord = letterOrDigit;
        }
        return count;
    }
}
