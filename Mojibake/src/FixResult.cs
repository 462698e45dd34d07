using System.Collections.Generic;

namespace Mojibake;

/// <summary>
/// The outcome of a text-repair operation: what the text looked like afterwards and
/// which repair steps (if any) were applied.
/// </summary>
/// <remarks>
/// 'Badness' is the number of mojibake sequences in the text according to a heuristic. A higher badness suggests
/// that the text is less likely to be in a correct Unicode encoding, but this is not
/// a guarantee. If present, mojibake is not always fully repairable.
///
/// This value may be useful if you try multiple sets of fixing options.
/// </remarks>
public sealed class FixResult
{
    /// <param name="text">The repaired text.</param>
    /// <param name="steps">
    /// A list of the steps taken to reach the resulting text.
    /// Each step is an instance of <see cref="FixStep"/>.
    /// </param>
    /// <param name="changed">
    /// A value indicating whether any changes were made to the text.
    /// </param>
    /// <param name="originalBadness">
    /// An estimate of the 'badness' of the input text.
    /// </param>
    /// <param name="fixedBadness">
    /// An estimate of the 'badness' of the output text.
    /// </param>
    internal FixResult(
        string text,
        IReadOnlyList<FixStep> steps,
        bool changed,
        double originalBadness,
        double fixedBadness)
    {
        // When the repair raised the badness, FixAndExplain passes the untouched input here with
        // no steps, and both badness values are the original score.
        Text = text;
        Steps = steps;
        // Changed is false whenever Text is the input instance itself, so steps can still be
        // listed if the loop altered the text and a later step restored it.
        Changed = changed;
        OriginalBadness = originalBadness;
        FixedBadness = fixedBadness;
    }

    /// <summary>
    /// The repaired text.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// The steps taken to reach the resulting text.
    /// </summary>
    public IReadOnlyList<FixStep> Steps { get; }

    /// <summary>
    /// A value indicating whether any changes were made.
    /// </summary>
    public bool Changed { get; }

    /// <summary>
    /// An estimate of the 'badness' of the input text.
    /// </summary>
    public double OriginalBadness { get; }

    /// <summary>
    /// An estimate of the 'badness' of the output text.
    /// </summary>
    public double FixedBadness { get; }
}
