using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mojibake.Internal;

/// <summary>
/// The encoding-repair pass: finds text that is UTF-8 bytes decoded through a single-byte charmap
/// and decodes those bytes again as UTF-8, one layer per step, the whole text at once or else each
/// garbled run inside otherwise correct text on its own.
/// </summary>
internal static class EncodingFixer
{
    private const string ActionEncode = "encode";
    private const string ActionDecode = "decode";
    private const string ActionTranscode = "transcode";
    private const string Utf8 = "utf-8";
    private const string Latin1 = "latin-1";
    private const string SloppyWindows1252 = "sloppy-windows-1252";
    private const string FnFixC1Controls = "fix_c1_controls";

    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// The charmaps tried in order, most likely first. A sloppy Windows charmap decodes the bytes
    /// its code page leaves undefined as the Latin-1 character of the same value, and SUB as U+FFFD.
    /// </summary>
    private static readonly CharmapCodec[] Charmaps = BuildCharmaps();

    private static readonly CharmapCodec Windows1252 = Charmaps.Single(codec => codec.Name == SloppyWindows1252);

    private static CharmapCodec[] BuildCharmaps()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var codecs = new List<CharmapCodec>
        {
            new(Latin1, ByteString.FromBytes(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray())),
        };
        foreach (int codePage in new[] { 1252, 1251, 1250, 1253, 1254, 1257 })
        {
            var encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            var table = new char[256];
            for (int b = 0; b < table.Length; b++)
            {
                try
                {
                    table[b] = encoding.GetString([(byte)b])[0];
                }
                catch (DecoderFallbackException)
                {
                    table[b] = (char)b;
                }
            }

            table[0x1A] = '\uFFFD';
            codecs.Add(new CharmapCodec($"sloppy-windows-{codePage}", new string(table)));
        }

        return codecs.ToArray();
    }

    /// <summary>
    /// Repeat single repair steps until the text stops changing, returning the text and every step
    /// taken, in order.
    /// </summary>
    internal static (string Text, List<FixStep> Steps) FixAndExplain(string text, FixOptions options)
    {
        var steps = new List<FixStep>();
        while (true)
        {
            (string fixedText, FixStep[] oneStep) = FixOneStep(text, options);
            steps.AddRange(oneStep);
            if (fixedText == text)
            {
                return (text, steps);
            }

            text = fixedText;
        }
    }

    private static (string Text, FixStep[] Steps) FixOneStep(string text, FixOptions options)
    {
        // ASCII text and text with no sign of mojibake are left as they are.
        if (text.All(c => c < 0x80) || !Badness.IsBad(text))
        {
            return (text, []);
        }

        int badness = Badness.Score(text);
        var possible = new List<CharmapCodec>();
        foreach (var codec in Charmaps)
        {
            if (!codec.CanEncode(text))
            {
                continue;
            }

            possible.Add(codec);
            try
            {
                // A layer of nested mojibake may decode to text that scores the same; decoding
                // always shortens the text, so the steps still come to an end.
                string decoded = StrictUtf8.GetString(codec.Encode(text));
                if (Badness.Score(decoded) <= badness)
                {
                    return (decoded, [new FixStep(ActionEncode, codec.Name), new FixStep(ActionDecode, Utf8)]);
                }
            }
            catch (ArgumentException)
            {
                // Not UTF-8 through this charmap (DecoderFallbackException and
                // EncoderFallbackException are both ArgumentExceptions); try the next one.
            }
        }

        // Correct text around the mojibake can't be decoded as UTF-8 as a whole: each garbled run
        // is decoded on its own.
        foreach (var codec in Charmaps)
        {
            string decoded = DecodeGarbledRuns(text, codec);
            if (decoded != text && Badness.Score(decoded) <= badness)
            {
                return (decoded, [new FixStep(ActionEncode, codec.Name), new FixStep(ActionDecode, Utf8)]);
            }
        }

        if (!options.FixC1Controls)
        {
            return (text, []);
        }

        // Latin-1 text that Windows-1252 can't hold has C1 controls, which were meant as
        // Windows-1252 characters.
        if (possible.Any(codec => codec.Name == Latin1) && !possible.Contains(Windows1252))
        {
            string transcoded = Windows1252.Decode(ByteString.ToBytes(text));
            if (transcoded != text)
            {
                return (transcoded, [new FixStep(ActionEncode, Latin1), new FixStep(ActionDecode, SloppyWindows1252)]);
            }
        }

        // Otherwise each C1 control on its own becomes its Windows-1252 character.
        string fixedC1 = new(text.Select(c => c is >= '\u0080' and <= '\u009f' ? Windows1252.DecodeByte((byte)c) : c).ToArray());
        return fixedC1 == text ? (text, []) : (fixedC1, [new FixStep(ActionTranscode, FnFixC1Controls)]);
    }

    /// <summary>
    /// Decode every run of characters whose charmap bytes spell UTF-8 sequences, leaving the
    /// characters around them as they are.
    /// </summary>
    private static string DecodeGarbledRuns(string text, CharmapCodec codec)
    {
        var builder = new StringBuilder(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            int length = text[index] >= 0x80 && codec.CanEncode(text[index].ToString())
                ? Utf8SequenceLength(codec.Encode(text[index].ToString())[0])
                : 0;
            if (length > 0 && index + length <= text.Length && codec.CanEncode(text.Substring(index, length)))
            {
                try
                {
                    builder.Append(StrictUtf8.GetString(codec.Encode(text.Substring(index, length))));
                    index += length;
                    continue;
                }
                catch (ArgumentException)
                {
                    // Not a UTF-8 sequence; the lead character stays as it is.
                }
            }

            builder.Append(text[index++]);
        }

        return builder.ToString();
    }

    /// <summary>The length of the UTF-8 sequence a lead byte starts, or 0 for any other byte.</summary>
    private static int Utf8SequenceLength(byte lead) => lead switch
    {
        >= 0xC2 and <= 0xDF => 2,
        >= 0xE0 and <= 0xEF => 3,
        >= 0xF0 and <= 0xF4 => 4,
        _ => 0,
    };
}
