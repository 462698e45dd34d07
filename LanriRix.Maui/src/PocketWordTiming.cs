/*
 * Aligns spoken words to synthesized audio by reading the speech model's attention. Layouts runs
 * first: it splits each tokenizer chunk into word and punctuation units mapped back to the
 * original text, and builds a token-to-unit weight matrix from UTF-8 byte overlaps. A
 * PocketWordTiming is then built per layout and copies the chosen heads' cached text vectors once.
 * For each audio frame, Scores turns the frame's queries into per-unit attention, and Process uses
 * those scores plus the frame's energy to decide when to emit the next word boundary.
 * PocketWordTimingActivity and PcmTextStart hold flags accessed through volatile or interlocked
 * operations.
 */
using System.IO;
using System.Text.RegularExpressions;
using DiffPlex;
using DiffPlex.Chunkers;
using DiffPlex.Model;
using Espeak.PocketTts;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LanriRix.Maui;

internal sealed class PocketWordTiming
{
    /// <summary>
    /// A word is a letter or digit followed by letters, digits or combining marks, optionally
    /// joined to more such runs by hyphens or apostrophes; the 100 ms timeout bounds matching on
    /// long input.
    /// </summary>
    private static readonly Regex Words = new(
        @"[\p{L}\p{N}][\p{L}\p{N}\p{M}]*(?:[-‐‑'’][\p{L}\p{N}][\p{L}\p{N}\p{M}]*)*",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Start and Length are offsets into the original text and WordIndex is the source word's match
    /// index; punctuation units use -1 for all three. ByteStart and ByteEnd are UTF-8 offsets
    /// within the chunk text.
    /// </summary>
    internal sealed record Unit(int Start, int Length, int WordIndex, bool Synthetic, int ByteStart, int ByteEnd);
    internal sealed record Layout(PocketTokenizer.Chunk Chunk, Unit[] Units, float[,] TokenUnits);

    private readonly Layout layout;
    private readonly (int Layer, int Head)[] heads;
    /// <summary>
    /// Indices into layout.Units of the word units only, in spoken order; next and open index into
    /// this array, not into Units.
    /// </summary>
    private readonly int[] words;
    private readonly Dictionary<int, float[]> keys = [];
    private int next;
    /// <summary>
    /// Position in words of the word currently highlighted, or -1 when none is open.
    /// </summary>
    private int open = -1;

    internal PocketWordTiming(Layout layout, string language, Func<int, Tensor<float>> cache, int textStart,
        (int, int)[]? calibratedHeads = null)
    {
        this.layout = layout;
        heads = calibratedHeads ?? PocketAttentionGraph.Heads(language);
        words = layout.Units
            .Select((u, i) => new { u, i })
            .Where(v => v.u.WordIndex >= 0)
            .Select(v => v.i)
            .ToArray();
        foreach (var layer in heads.Select(h => h.Layer).Distinct())
        {
            var tensor = cache(layer);
            // The flat index below assumes exactly this layout, and the token range must fit
            // within the 1024 positions.
            if (!tensor.Dimensions.SequenceEqual([2, 1, 1024, 16, 64]) ||
                textStart < 0 || textStart + layout.Chunk.Tokens.Length > 1024)
                throw new InvalidDataException("Pocket text cache shape changed.");
            var layerHeads = heads.Where(h => h.Layer == layer).ToArray();
            var copied = new float[layerHeads.Length * layout.Chunk.Tokens.Length * 64];
            for (var head = 0; head < layerHeads.Length; ++head)
                for (var token = 0; token < layout.Chunk.Tokens.Length; ++token)
                    for (var item = 0; item < 64; ++item)
                        copied[(head * layout.Chunk.Tokens.Length + token) * 64 + item] =
                            tensor.GetValue(((textStart + token) * 16 + layerHeads[head].Head) * 64 + item);
            if (copied.Any(v => !float.IsFinite(v)))
                throw new InvalidDataException("Pocket text keys are invalid.");
            keys[layer] = copied;
        }
    }

    /// <summary>
    /// Returns one weight per unit. Each head's softmax sums to 1, and each row of TokenUnits sums
    /// to 1 or 0. Dividing by the total head count therefore keeps the result's sum at or below 1.
    /// </summary>
    internal float[] Scores(Func<int, Tensor<float>> query)
    {
        var result = new float[layout.Units.Length];
        foreach (var layer in heads.Select(h => h.Layer).Distinct())
        {
            var tensor = query(layer);
            if (!tensor.Dimensions.SequenceEqual([1, 16, 1, 64]))
                throw new InvalidDataException("Pocket query shape changed.");
            var layerHeads = heads.Where(h => h.Layer == layer).ToArray();
            for (var head = 0; head < layerHeads.Length; ++head)
            {
                var weights = new double[layout.Chunk.Tokens.Length];
                for (var token = 0; token < weights.Length; ++token)
                    for (var item = 0; item < 64; ++item)
                        weights[token] += (double)keys[layer][(head * weights.Length + token) * 64 + item] *
                                          tensor.GetValue(layerHeads[head].Head * 64 + item) / 8.0;
                var maximum = weights.Max();
                var sum = 0.0;
                // Subtracting the maximum before Exp keeps the largest term at 1, so the sum
                // cannot overflow.
                for (var token = 0; token < weights.Length; ++token) sum += weights[token] = Math.Exp(weights[token] - maximum);
                if (!double.IsFinite(sum) || sum <= 0) throw new InvalidDataException("Pocket attention is invalid.");
                for (var token = 0; token < weights.Length; ++token)
                    for (var word = 0; word < result.Length; ++word)
                        result[word] += (float)(weights[token] / sum / heads.Length) *
                                        layout.TokenUnits[token, word];
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a boundary only when a new word starts; offset is passed through unchanged as the
    /// boundary's audio position.
    /// </summary>
    internal TtsWordBoundary? Process(float[] scores, ReadOnlySpan<float> pcm, long offset)
    {
        if (scores.Length != layout.Units.Length || scores.Any(s => !float.IsFinite(s)))
            throw new InvalidDataException("Pocket word scores are invalid.");
        var energy = 0.0;
        foreach (var value in pcm) energy += (double)value * value;
        // Treats the frame as silent when its mean squared sample is at most 1e-6, or when it is
        // empty.
        if (!(pcm.Length > 0 && energy > 1e-6 * pcm.Length))
        {
            if (open >= 0)
            {
                var active = words[open];
                var punctuated = layout.Units.Skip(active + 1).Any(u => u.WordIndex < 0 && !u.Synthetic);
                // A pause closes the highlight once attention has moved past the active unit, or
                // once the last word is active with no real punctuation after it still to be
                // spoken.
                if (scores.Skip(active + 1).Any(s => s > scores[active]) ||
                    (open == words.Length - 1 && !punctuated))
                    open = -1;
            }
            return null;
        }

        if (next >= words.Length) return null;
        if (open >= 0)
        {
            var active = words[open];
            // Advances only when the next word outscores the active one. It also advances when the
            // active word's score has fallen below 0.001 and some later word scores higher.
            // Otherwise the highlight stays on the active word.
            if (!(scores[words[next]] > scores[active] || scores[active] < .001f &&
                    words.Skip(next + 1).Any(u => scores[u] > scores[active]))) return null;
        }

        // Words are emitted strictly in order, one per call, so a word is never skipped or
        // repeated.
        var word = layout.Units[words[open = next++]];
        return new TtsWordBoundary(word.Start, word.Length, word.WordIndex, offset);
    }

    internal static Layout[] Layouts(string original, IReadOnlyList<PocketTokenizer.Chunk> chunks,
        PocketTokenizer tokenizer)
    {
        // The chunks are joined with single spaces, and chunkOffset below adds the same
        // one-character gap so each chunk's offsets line up with this string.
        var spoken = string.Join(" ", chunks.Select(c => c.Text));
        var diff = Differ.Instance.CreateDiffs(original, spoken, false, false,
            CharacterChunker.Instance);
        var projection = new PreparedSpeechText(original, spoken,
            diff.DiffBlocks.Select(b => new SpeechTextEdit(
                b.DeleteStartA, b.DeleteCountA, b.InsertStartB, b.InsertCountB)).ToArray());
        var sourceWords = Words.Matches(original).Cast<Match>().ToArray();
        var chunkOffset = 0;
        var result = new List<Layout>();
        foreach (var chunk in chunks)
        {
            var units = new List<Unit>();
            var cursor = 0;
            // Turns each whitespace-separated run before end into one punctuation unit.
            void Punctuation(int end)
            {
                while (cursor < end)
                {
                    if (char.IsWhiteSpace(chunk.Text[cursor])) { ++cursor; continue; }
                    var start = cursor++;
                    while (cursor < end && !char.IsWhiteSpace(chunk.Text[cursor])) ++cursor;
                    var sourceRange = projection.OriginalRange(chunkOffset + start, cursor - start);
                    // A run whose source range contains none of .!?,;:… counts as synthetic;
                    // Process ignores synthetic runs when checking for trailing punctuation.
                    units.Add(new Unit(-1, 0, -1,
                        !original.AsSpan(sourceRange.Start, sourceRange.Length)
                            .ContainsAny(".!?,;:…".AsSpan()), ByteOffset(chunk.Text, start),
                        ByteOffset(chunk.Text, cursor)));
                }
            }
            foreach (Match word in Words.Matches(chunk.Text))
            {
                Punctuation(word.Index);
                var range = projection.OriginalRange(chunkOffset + word.Index, word.Length);
                // Takes the first source word that overlaps the projected range. An empty range
                // matches none and throws.
                var source = Array.FindIndex(sourceWords, m =>
                    m.Index < range.Start + range.Length && m.Index + m.Length > range.Start);
                if (source < 0)
                    throw new InvalidDataException("Pocket word cannot be mapped to source text.");
                units.Add(new Unit(sourceWords[source].Index, sourceWords[source].Length, source, false,
                    ByteOffset(chunk.Text, word.Index), ByteOffset(chunk.Text, word.Index + word.Length)));
                cursor = word.Index + word.Length;
            }
            Punctuation(chunk.Text.Length);

            var projections = new float[chunk.Tokens.Length, units.Count];
            var spokenBytes = new List<byte>();
            var textByte = 0;
            for (var token = 0; token < chunk.Tokens.Length; ++token)
            {
                var bytes = tokenizer.TokenBytes(chunk.Tokens[token]);
                // A leading space byte on the first token is dropped so the token bytes line up
                // with the chunk text, which starts without one.
                if (token == 0 && bytes.Length > 0 && bytes[0] == 32) bytes = bytes[1..];
                spokenBytes.AddRange(bytes);
                var sum = 0f;
                for (var unit = 0; unit < units.Count; ++unit)
                    sum += projections[token, unit] = Math.Max(0, Math.Min(textByte + bytes.Length,
                               units[unit].ByteEnd) - Math.Max(textByte, units[unit].ByteStart));
                if (sum > 0)
                    for (var unit = 0; unit < units.Count; ++unit)
                        projections[token, unit] /= sum;
                textByte += bytes.Length;
            }
            // Confirms that the token bytes rebuild the chunk text exactly; otherwise the overlap
            // weights would be misaligned.
            if (!spokenBytes.SequenceEqual(System.Text.Encoding.UTF8.GetBytes(chunk.Text)))
                throw new InvalidDataException("Pocket token offsets do not match text.");
            result.Add(new(chunk, [.. units], projections));
            chunkOffset += chunk.Text.Length + 1;
        }
        return [.. result];
    }

    private static int ByteOffset(string text, int offset) =>
        System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(0, offset));
}

/// <summary>
/// Pairs an on/off flag with a generation counter so a caller can capture Generation and later
/// detect, through Current, any toggle that happened since.
/// </summary>
internal sealed class PocketWordTimingActivity
{
    private int active = 1;
    private int generation;

    internal int Generation => Volatile.Read(in generation);
    internal bool Active => Volatile.Read(in active) != 0;
    internal bool Current(int expected) => Active && Generation == expected;
    /// <summary>
    /// Returns false and leaves the generation unchanged when the value is already set; each real
    /// change bumps the generation once.
    /// </summary>
    internal bool SetActive(bool value)
    {
        if (Interlocked.Exchange(ref active, value ? 1 : 0) == (value ? 1 : 0))
            return false;
        Interlocked.Increment(ref generation);
        return true;
    }
}

internal sealed class PcmTextStart(ReadingSentence sentence, int highlightLength = 0)
{
    internal readonly ReadingSentence Sentence = sentence;
    internal readonly int HighlightLength = highlightLength;
    /// <summary>
    /// Volatile so writes from one thread are seen by reads on another without locking.
    /// </summary>
    internal volatile bool HasWord;
}
