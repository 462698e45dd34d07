using System;
using System.Collections.Generic;
using System.Text;
using Mojibake.Internal;

namespace Mojibake;

/// <summary>
/// High-level entry points for repairing mojibake, including the <see cref="Text.Fix"/>.
/// </summary>
public static class Text
{
    // Action and parameter names recorded in the repair steps.
    private const string ActionApply = "apply";
    private const string ActionNormalize = "normalize";
    private const string FnUnescapeHtml = "unescape_html";
    private const string FnFixLatinLigatures = "fix_latin_ligatures";
    private const string FnRemoveTerminalEscapes = "remove_terminal_escapes";
    private const string NormalizationNfc = "NFC";

    /// <summary>
    /// Apply "all of the above" steps that Mojibake can take to un-garble bad
    /// Unicode Text.
    /// </summary>
    /// <param name="input">The (possibly mojibake) text to repair.</param>
    /// <param name="options">Which repairs to apply. Defaults to <see cref="FixOptions.Default"/>.</param>
    /// <returns>The repaired text, or the original text if no repair was applicable.</returns>
    public static string Fix(string input, FixOptions? options = null)
        => FixAndExplain(input, options).Text;

    /// <summary>
    /// Fix mojibake and return both the repaired text and a record of the steps taken.
    /// </summary>
    /// <param name="input">The (possibly mojibake) text to repair.</param>
    /// <param name="options">Which repairs to apply. Defaults to <see cref="FixOptions.Default"/>.</param>
    /// <returns>
    /// A repair result and the list of steps the fixer determined were necessary to produce it.
    /// In combination with a 'badness' score, this may help determine whether the fixing result
    /// should be accepted, or used with different fixing options.
    /// </returns>
    public static FixResult FixAndExplain(string input, FixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        var fixOptions = options ?? FixOptions.Default;
        // Scored before the empty check so the early return can report the input's score as both
        // original and fixed badness.
        double originalBadness = Internal.Badness.Score(input);

        // Empty input skips every pass and comes back as the same instance with no steps.
        if (input.Length == 0)
        {
            return new FixResult(input, [], changed: false, originalBadness, originalBadness);
        }

        string text = input;
        var steps = new List<FixStep>();
        bool changed;
        int iterations = 0;

        do
        {
            changed = false;

            // Decode HTML escapes before encoding repair.
            if (fixOptions.UnescapeHtml)
            {
                string unescaped = TextFixers.UnescapeHtml(text);
                // Ordinal comparison: a step is recorded only when it actually changed the text,
                // and only then may the loop run again.
                if (unescaped != text)
                {
                    steps.Add(new FixStep(ActionApply, FnUnescapeHtml));
                    text = unescaped;
                    changed = true;
                }
            }

            // Its steps are appended in the order it reports them, after any HTML step and before
            // the ligature step of the same pass.
            if (fixOptions.FixEncoding)
            {
                (string fixedText, List<FixStep> encodingSteps) =
                    EncodingFixer.FixAndExplain(text, fixOptions);
                if (fixedText != text) changed = true;
                text = fixedText;
                steps.AddRange(encodingSteps);
            }

            if (fixOptions.FixLatinLigatures)
            {
                string fixedText = TextFixers.FixLatinLigatures(text);
                if (fixedText != text)
                {
                    steps.Add(new FixStep(ActionApply, FnFixLatinLigatures));
                    text = fixedText;
                    changed = true;
                }
            }

            if (fixOptions.RemoveTerminalEscapes)
            {
                string fixedText = TextFixers.RemoveTerminalEscapes(text);
                if (fixedText != text)
                {
                    steps.Add(new FixStep(ActionApply, FnRemoveTerminalEscapes));
                    text = fixedText;
                    changed = true;
                }
            }

            if (fixOptions.NormalizeNfc)
            {
                // Normalization runs last in each pass, so it sees the output of every earlier
                // step in that pass.
                string normalized = text.Normalize(NormalizationForm.FormC);
                if (normalized != text)
                {
                    steps.Add(new FixStep(ActionNormalize, NormalizationNfc));
                    text = normalized;
                    changed = true;
                }
            }

            // The do-while always runs one pass, even when MaxIterations is zero or negative; with
            // 16 it stops after 16 passes even if a step still changes the text.
            iterations++;
        }
        while (changed && iterations < fixOptions.MaxIterations);

        double fixedBadness = Internal.Badness.Score(text);
        // A repair that raises the badness is discarded: the input, no steps, and the original
        // score for both values. An equal score keeps the repair.
        if (fixedBadness > originalBadness)
        {
            return new FixResult(input, [], changed: false, originalBadness, originalBadness);
        }

        // Returning the input instance when the content ended up equal makes the reference check
        // below report no change, even if steps are listed.
        string result = text == input ? input : text;
        bool actuallyChanged = !ReferenceEquals(result, input);
        return new FixResult(result, steps, actuallyChanged, originalBadness, fixedBadness);
    }

    /// <summary>
    /// A heuristic for whether <paramref name="input"/> contains (or has been garbled into)
    /// UTF-8-as-charmap mojibake.
    /// </summary>
    /// <param name="input">The text to examine.</param>
    /// <returns>True if the text appears to contain mojibake; false otherwise.</returns>
    public static bool LooksLikeMojibake(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Internal.Badness.IsBad(input);
    }

    /// <summary>
    /// Estimate how badly garbled <paramref name="input"/> appears to be, as the number of
    /// regex matches a mojibake heuristic finds in it. Higher numbers are probably badder.
    /// </summary>
    /// <param name="input">The text to examine.</param>
    /// <returns>
    /// The number of mojibake-like sequences found, or zero if nothing suspicious was found.
    /// A zero result doesn't mean the text is correct, just that this heuristic did not
    /// find mojibake sequences.
    /// </returns>
    public static double Badness(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Internal.Badness.Score(input);
    }
}
