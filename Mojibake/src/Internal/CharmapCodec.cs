using System;
using System.Collections.Generic;
using System.Text;

namespace Mojibake.Internal;

/// <summary>
/// A single-byte charmap codec, described by a name and a 256-entry decoding table:
/// every byte value 0x00-0xFF decodes to exactly one UTF-16 character.
///
/// A character encodes to the first byte whose table entry is that character; any other
/// character raises <see cref="EncoderFallbackException"/>.
/// </summary>
internal sealed class CharmapCodec
{
    private const int TableSize = 256;
    // ASCII 0x00-0x19 and 0x1B-0x7F count as encodable as themselves; for the SUB
    // byte (0x1A) the character from the decoding table is used instead.
    private const int AsciiLowEnd = 0x19;
    private const int SubstituteByte = 0x1A;
    private const int AsciiHighEnd = 0x7F;

    private readonly char[] _decode;
    private readonly Dictionary<char, byte> _encode;
    private readonly HashSet<char> _encodable;

    internal string Name { get; }

    internal CharmapCodec(string name, string decodingTable)
    {
        // Exactly 256 UTF-16 units: every byte value then indexes the table with no further range
        // check.
        if (decodingTable.Length != TableSize)
        {
            throw new ArgumentException(
                "Decoding table must have 256 entries.", nameof(decodingTable));
        }

        Name = name;
        _decode = decodingTable.ToCharArray();

        _encode = new Dictionary<char, byte>(TableSize);
        for (int i = 0; i < TableSize; i++)
        {
            char c = _decode[i];
            // First occurrence wins if the table ever maps two bytes to one character.
            if (!_encode.ContainsKey(c))
            {
                _encode[c] = (byte)i;
            }
        }

        // This set, used by CanEncode, is built apart from _encode, used by Encode; the two agree
        // only where the table maps each ASCII byte to the same character.
        _encodable = new HashSet<char>();
        for (int c = 0x00; c <= AsciiLowEnd; c++)
        {
            _encodable.Add((char)c);
        }

        for (int c = SubstituteByte + 1; c <= AsciiHighEnd; c++)
        {
            _encodable.Add((char)c);
        }

        // Every high byte contributes its table character, including duplicates, which still
        // encode to the first byte listing them.
        for (int b = 0x80; b < TableSize; b++)
        {
            _encodable.Add(_decode[b]);
        }

        _encodable.Add(_decode[SubstituteByte]);
    }

    /// <summary>
    /// Whether every character of the string is in the codec's encodable set.
    /// </summary>
    internal bool CanEncode(string text)
    {
        foreach (char c in text)
        {
            if (!_encodable.Contains(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Encode a string to its charmap bytes, one byte per character.
    /// </summary>
    /// <exception cref="EncoderFallbackException">
    /// Some character does not appear in the decoding table.
    /// </exception>
    internal byte[] Encode(string text)
    {
        // One byte per UTF-16 unit: a surrogate pair takes two lookups and throws unless each half
        // is in the table.
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            if (!_encode.TryGetValue(text[i], out byte b))
            {
                throw new EncoderFallbackException();
            }

            bytes[i] = b;
        }

        return bytes;
    }

    /// <summary>
    /// Decode charmap bytes to a string, one character per byte.
    /// </summary>
    /// <param name="bytes">The bytes to decode.</param>
    /// <param name="undefinedBytes">
    /// Optional 256-entry mask of bytes that must not be decoded. <c>null</c> means every
    /// byte is decoded through the table.
    /// </param>
    /// <exception cref="System.Text.DecoderFallbackException">
    /// A byte under <paramref name="undefinedBytes"/> was present.
    /// </exception>
    internal string Decode(byte[] bytes, bool[]? undefinedBytes = null)
    {
        char[] chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            // The mask is indexed by byte value, so it needs at least 256 entries; the first
            // masked byte throws and no partial string is returned.
            if (undefinedBytes != null && undefinedBytes[b])
            {
                throw new DecoderFallbackException();
            }

            chars[i] = _decode[b];
        }

        return new string(chars);
    }

    /// <summary>
    /// The character a single byte decodes to.
    /// </summary>
    internal char DecodeByte(byte b) => _decode[b];
}
