/*
 * Finds character sequences typical of text decoded with the wrong legacy charset, using one
 * regular expression built once when the class is first used. Score counts its non-overlapping
 * matches and IsBad stops at the first one. Text.FixAndExplain scores its input and its repaired
 * output, and returns the input unchanged when the output scores higher. The pattern's
 * Python-style classes are swapped for .NET equivalents before the expression is compiled.
 */
using System.Text.RegularExpressions;

namespace Mojibake.Internal;

/// <summary>
/// The mojibake 'badness' heuristic.
/// </summary>
internal static class Badness
{
    // The pattern uses Python-style `\w` and `\s` classes, which are Unicode-aware
    // (`\w == [\p{L}\p{N}_]`, `\s` == Python's whitespace set); they are replaced with
    // explicit character classes before the regex is built.
    private const string PythonWord = @"[\p{L}\p{N}_]";
    /// <summary>
    /// Each \s in the pattern becomes this class: tab through carriage return, the separators
    /// U+001C to U+001F, space, U+0085, no-break space and the Unicode space separators. It is
    /// swapped in as plain text, so a \s inside a bracketed class would create a nested bracket.
    /// </summary>
    private const string PythonSpace =
        "[\\t\\n\\v\\f\\r\\u001c-\\u001f\\u0020\\u0085\\u00a0\\u1680" +
        "\\u2000-\\u200a\\u2028\\u2029\\u202f\\u205f\\u3000]";

    /// <summary>
    /// Written for IgnorePatternWhitespace: spaces, line breaks and # comments between tokens are
    /// dropped, so a literal space must be written as [ ], while whitespace inside brackets still
    /// counts. Each alternative is a short sequence, often two or three characters, that is rare in
    /// correct text. Matches cannot overlap, so one garbled span counts once. For example, "cafÃ©"
    /// scores 1, from a single match that begins at the f. A lone C1 control character from the
    /// first alternative also counts as one match.
    /// </summary>
    private const string BadnessPattern =
        @"
    [\x80-\x9f]
    |
    [¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªºßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¶§] [¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº]
    |
    [a-zA-Z] [α-ωάέήίΰа-џÞΑ-ΩΆΈΉΊΌΎΏΪΫЁ-Я] [¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº]
    |
    [¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº] [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¶§]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂα-ωάέήίΰа-џ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓®»˝”›™¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№] [À-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ]
    |
    [│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓®»˝”›™¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№] [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂ]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓®»˝”›™] [¢£¥₧€]
    |
    \s [À-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ] [¢£¥₧€]
    |
    [À-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓] [²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¶§]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓¢£¥₧€®»˝”›™] [¡«¿©΄΅‘‚“„•‹\uF8FF] [²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓¶§] [®»˝”›™] [¡«¿©΄΅‘‚“„•‹\uF8FF]
    |
    [¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓] [¡«¿©΄΅‘‚“„•‹\uF8FF]
    |
    [a-z] [À-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ] [¡«¿©΄΅‘‚“„•‹\uF8FF¢£¥₧€]
    |
    [│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓] [Ò-ÖÙ-Üò-öø-üŐŌŪŲ°]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ¢£¥₧€²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™¶§] [│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓]
    |
    [│┌┐┘├┤┬┼═-╬▀▄█▌▐░▒▓] [®»˝”›™]
    |
    [ßà-ñăąāćčďđęěēėğģįīķĺľłļœŕśşšťüźżžґﬁﬂÀ-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ] [¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™] \w
    |

    # The ligature œ when not followed by an unaccented Latin letter
    [Œœ][^A-Za-z]
    |

    # Degree signs after capital letters
    [À-ÑØÜÝĂĀĄĆČĎĐĘĚĒĖĞĢİĪĶĹĽŁĻŃŇŅŒŘŚŞŠŢŤŮŰŸŹŻŽҐ]°
    |

    # Common Windows-1252 2-character mojibake that isn't covered by the cases above
    [ÂÃÎÐ][€œŠš¢£Ÿž\xa0\xad®©°·»¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™–—´]
    |
    × [²³]
    |
    # Windows-1252 mojibake of Arabic words needs to include the 'common' characters.
    # To compensate, we require four characters to be matched.
      [ØÙ] [\u00A0\u00AD·´–—―…’¢£¥₧€¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¡«¿©΄΅‘‚“„•‹\uF8FFŸŠ®°µ»]
      [ØÙ] [\u00A0\u00AD·´–—―…’¢£¥₧€¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº²³¹±¼½¾×µ÷⁄∂∆∏∑√∞∩∫≈≠≡≤≥№¡«¿©΄΅‘‚“„•‹\uF8FFŸŠ®°µ»]
    |

    # Windows-1252 mojibake that starts 3-character sequences for some South Asian
    # alphabets
    à[²µ¹¼½¾]
    |

    # MacRoman mojibake that isn't covered by the cases above
    √[±∂†≠®™´≤≥¥µø]
    |
    ≈[°¢]
    |
    ‚Ä[ìîïòôúùû†°¢π]
    |
    ‚[âó][àä°ê]
    |

    # Windows-1251 mojibake of characters in the U+2000 range
    вЂ
    |

    # Windows-1251 mojibake of Latin-1 characters and/or the Cyrillic alphabet.
    # Because the 2-character sequences involved here may be common, we require
    # seeing a 3-character sequence.
    [ВГРС][\x80-\x9f¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™¢£¥₧€°µ][ВГРС]
    |
    # A distinctive five-character sequence of Cyrillic letters, which can be
    # Windows-1251 mojibake on top of Latin-1 mojibake of Windows-1252 characters.
    # Require a Latin letter nearby.
    ГўВЂВ.[A-Za-z ]
    |

    # Windows-1252 encodings of 'à' and 'á', as well as \xa0 itself
    Ã[\xa0¡]
    |
    [a-z]\s?[ÃÂ][ ]
    |
    ^[ÃÂ][ ]
    |

    # Cases where Â precedes a character as an encoding of exactly the same
    # character, and the character is common enough
    [a-z.,?!®»˝”›™] Â [ ¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™]
    |

    # Windows-1253 mojibake of characters in the U+2000 range
    β€[™\xa0Ά\xad®°]
    |

    # Windows-1253 mojibake of Latin-1 characters and/or the Greek alphabet
    [ΒΓΞΟ][\x80-\x9f¦¤¨¬¯¸ƒˆˇ˘˛˜†‡‰⌐◊�ªº¡«¿©΄΅‘‚“„•‹\uF8FF®»˝”›™¢£¥₧€°][ΒΓΞΟ]
    |

    # Windows-1257 mojibake of characters in the U+2000 range
    ā€
    ";

    /// <summary>
    /// \w is swapped first, and PythonWord contains no \s, so the second replacement cannot alter
    /// it. CultureInvariant keeps the matching the same under any current culture.
    /// </summary>
    private static readonly Regex BadnessRe = new(
        BadnessPattern.Replace(@"\w", PythonWord).Replace(@"\s", PythonSpace),
        RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace |
        RegexOptions.CultureInvariant
    );

    /// <summary>Count the matches of the badness heuristic in a string.</summary>
    internal static int Score(string text) => BadnessRe.Matches(text).Count;

    /// <summary>Return whether a string matches the badness heuristic at all.</summary>
    internal static bool IsBad(string text) => BadnessRe.IsMatch(text);
}
