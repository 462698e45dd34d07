/*
 * Decodes plain-text bytes by trying a byte-order mark first, then strict UTF-8, then charset
 * detection over the leading bytes, refusing input when detection is weak or its strong candidates
 * disagree. Every path decodes through Decode, which uses a throwing decoder and rejects control
 * characters, and ends in Result, which records the encoding, how it was chosen and, for
 * detection, the confidence.
 */
using System.Globalization;
using System.Text;
using UtfUnknown;

namespace Leggio.Documents;

internal static class TxtDecoder
{
    private const double MinimumConfidence = 0.60;
    private const double CompetingScoreGap = 0.10;
    private const int DetectionBytes = 262_144;
    public const string Revision = "txt-utfunknown-2.7.0-policy-1";

    /// <summary>
    /// Registers legacy code pages so Encoding.GetEncoding can resolve names the detector returns.
    /// </summary>
    static TxtDecoder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static (string Text, IReadOnlyDictionary<string, string> Metadata) Read(byte[] bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // UTF-32 marks are tested first because the UTF-32 little-endian mark FF FE 00 00 begins
        // with the UTF-16 little-endian mark FF FE. The offset skips the mark bytes.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe, 0, 0 }))
            return Bom(bytes, new UTF32Encoding(bigEndian: false, byteOrderMark: false, throwOnInvalidCharacters: true), 4, ct);
        if (bytes.AsSpan().StartsWith(new byte[] { 0, 0, 0xfe, 0xff }))
            return Bom(bytes, new UTF32Encoding(bigEndian: true, byteOrderMark: false, throwOnInvalidCharacters: true), 4, ct);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
            return Bom(bytes, new UTF8Encoding(false, throwOnInvalidBytes: true), 3, ct);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe }))
            return Bom(bytes, new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true), 2, ct);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xfe, 0xff }))
            return Bom(bytes, new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true), 2, ct);
        try
        {
            // ASCII and empty input succeed here. Only invalid bytes fall through to detection; a
            // control-character rejection propagates as Extraction.
            return Result(Decode(bytes, new UTF8Encoding(false, throwOnInvalidBytes: true), 0, ct), "utf-8", "validated-utf8", null);
        }
        catch (DecoderFallbackException)
        {
        }
        // Detection sees at most the first 256 KiB, but the chosen encoding must decode the whole
        // file.
        var detection = CharsetDetector.DetectFromBytes(bytes, 0, Math.Min(bytes.Length, DetectionBytes));
        ct.ThrowIfCancellationRequested();
        var best = detection.Detected;
        if (best is null || best.Confidence < MinimumConfidence)
            throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
        // With a best score of 0.80, a 0.72 candidate joins and a 0.65 one does not.
        var candidates = detection.Details
            .Where(candidate => candidate.Confidence >= MinimumConfidence
                && candidate.Confidence >= best.Confidence - CompetingScoreGap)
            .Prepend(best)
            .DistinctBy(candidate => candidate.EncodingName);
        string? decoded = null;
        string? encodingName = null;
        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();
            if (candidate.EncodingName.StartsWith("utf-", StringComparison.OrdinalIgnoreCase))
                throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
            Encoding encoding;
            try
            {
                encoding = Encoding.GetEncoding(candidate.EncodingName, EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);
            }
            catch (ArgumentException)
            {
                throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
            }

            string final;
            try
            {
                final = Decode(bytes, encoding, 0, ct);
            }
            catch (DecoderFallbackException)
            {
                throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
            }
            // Every candidate must decode to exactly the same text, otherwise the import is
            // refused. The reported name is the first candidate's, which is the best one.
            if (decoded is not null && decoded != final)
                throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
            decoded = final;
            encodingName ??= encoding.WebName;
        }
        if (decoded is null)
            throw new DocumentImportException(DocumentImportFailure.AmbiguousEncoding);
        return Result(decoded, encodingName!, "utfunknown", best.Confidence);
    }

    private static (string Text, IReadOnlyDictionary<string, string> Metadata) Bom(
        byte[] bytes, Encoding encoding, int offset, CancellationToken ct)
    {
        try
        {
            return Result(Decode(bytes, encoding, offset, ct), encoding.WebName, "bom", null);
        }
        catch (DecoderFallbackException)
        {
            // The mark fixed the encoding, so invalid bytes here are an extraction failure.
            throw new DocumentImportException(DocumentImportFailure.Extraction);
        }
    }

    private static (string Text, IReadOnlyDictionary<string, string> Metadata) Result(
        string text, string encoding, string method, float? confidence)
    {
        var metadata = new Dictionary<string, string>
        {
            ["text.encoding"] = encoding,
            ["text.encoding.method"] = method,
            ["text.encoding.revision"] = Revision,
        };
        if (confidence is { } value)
            metadata["text.encoding.confidence"] = value.ToString("R", CultureInfo.InvariantCulture);
        return (text, metadata);
    }

    /// <summary>
    /// The decoder keeps state across 4096-byte slices, so a multi-byte sequence split at a slice
    /// boundary is still joined. Flush is set only on the last slice, where an incomplete trailing
    /// sequence reaches the throwing fallback.
    /// </summary>
    private static string Decode(byte[] bytes, Encoding encoding, int offset, CancellationToken ct)
    {
        var decoder = encoding.GetDecoder();
        var output = new StringBuilder();
        var chunk = new char[8192];
        while (offset < bytes.Length)
        {
            ct.ThrowIfCancellationRequested();
            const int sliceSize = 4096;
            var size = Math.Min(sliceSize, bytes.Length - offset);
            var count = decoder.GetChars(bytes, offset, size, chunk, 0, flush: offset + size == bytes.Length);
            for (var index = 0; index < count; index++)
            {
                // Any control character other than tab, LF or CR, such as NUL, rejects the text.
                if (char.IsControl(chunk[index])
                    && chunk[index] is not ('\t' or '\n' or '\r'))
                    throw new DocumentImportException(DocumentImportFailure.Extraction);
            }
            output.Append(chunk, 0, count);
            offset += size;
        }
        ct.ThrowIfCancellationRequested();
        return output.ToString();
    }
}
