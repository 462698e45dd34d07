namespace Mojibake.Internal;

/// <summary>
/// Latin-1 bridging between bytes and .NET <see cref="string"/>s: byte values 0x00-0xFF
/// map one-to-one to code points U+0000-U+00FF.
/// </summary>
internal static class ByteString
{
    /// <summary>Map each byte to the character with the same code point.</summary>
    internal static string FromBytes(byte[] bytes)
    {
        char[] chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            chars[i] = (char)bytes[i];
        }

        return new string(chars);
    }

    /// <summary>
    /// The inverse of <see cref="FromBytes(byte[])"/>. Only valid on strings whose code
    /// points are all ≤ U+00FF; a character above that is truncated to its low byte.
    /// </summary>
    internal static byte[] ToBytes(string s)
    {
        byte[] bytes = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            // The cast keeps the low 8 bits, so U+20AC becomes 0xAC, and FromBytes then yields
            // U+00AC rather than the original character.
            bytes[i] = (byte)s[i];
        }

        return bytes;
    }
}
