namespace Mojibake;

/// <summary>
/// Controls which repairs <see cref="Text.Fix(string, FixOptions?)"/> and its related entry
/// points apply.
/// </summary>
public sealed class FixOptions
{
    /// <summary>
    /// The default options: repair encoding mistakes, including C1 control characters.
    /// Ligature expansion, HTML unescaping, terminal escape removal and NFC normalization
    /// are off.
    /// </summary>
    public static FixOptions Default { get; } = new();

    /// <summary>
    /// Options that repair encoding mistakes without fixing C1 control characters, leaving
    /// ligature expansion, HTML unescaping, and Unicode normalization disabled.
    /// </summary>
    public static FixOptions EncodingOnly { get; } = new()
    {
        FixC1Controls = false,
    };

    /// <summary>
    /// If true, run the encoding-repair pass. If false, that pass is skipped; the other
    /// enabled passes still run. Default: true.
    /// </summary>
    public bool FixEncoding { get; init; } = true;

    /// <summary>
    /// If true, let the encoding-repair pass also repair C1 control characters.
    /// This option requires <see cref="FixEncoding"/>. Default: true.
    /// </summary>
    public bool FixC1Controls { get; init; } = true;

    /// <summary>
    /// If true, replace ligatures with their expanded Latin equivalents,
    /// like 'ﬁ' to 'fi'. Default: false.
    /// </summary>
    public bool FixLatinLigatures { get; init; }

    /// <summary>
    /// If true, convert HTML entities such as '&amp;amp;' to '&amp;' and '&amp;#25;' to '\x19'.
    /// Default: false.
    /// </summary>
    public bool UnescapeHtml { get; init; }

    /// <summary>
    /// If true, remove sequences of bytes that would control a terminal, but display as
    /// mojibake when decoded as UTF-8. Default: false.
    /// </summary>
    public bool RemoveTerminalEscapes { get; init; }

    /// <summary>
    /// If true, normalize the text to the NFC Unicode normalization form, such as combining
    /// diacritics into single characters where possible. Default: false.
    /// </summary>
    public bool NormalizeNfc { get; init; }

    /// <summary>
    /// The maximum number of times the repair pipeline is re-run until it converges. A higher
    /// value allows more deeply nested mojibake to be untangled at the cost of time. Default: 16.
    /// </summary>
    public int MaxIterations { get; init; } = 16;
}
