/*
 * Turns text into token ids for a Unigram model that uses Metaspace pre-tokenization and byte
 * fallback, and cuts long text into chunks sized for synthesis. The constructor loads the
 * tokenizer JSON into a character trie and a byte-to-id table, then reads frontend flags from the
 * bundle. Chunks cleans the text with Prepare, splits it into sentences with ReadingSentences, and
 * packs them into chunks of at most 50 tokens where it can and 110 at most. Pieces that are too
 * long are split at pauses, then at dashes, then by BoundedParts. Encode searches each word for
 * its best path through the trie, and TokenBytes maps ids back to UTF-8 bytes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanriRix.Maui;

/// <summary>SentencePiece-compatibile per Pocket TTS: Metaspace, Unigram e fallback UTF-8.</summary>
sealed class PocketTokenizer
{
    /// <summary>
    /// Pieces are merged while their joint encoding stays at or under this count; a single piece
    /// above it becomes its own chunk.
    /// </summary>
    private const int PreferredTokens = 50;
    /// <summary>
    /// Hard ceiling: a piece that encodes to more tokens than this is cut further by BoundedParts.
    /// </summary>
    private const int MaximumTokens = 110;
    private readonly Dictionary<string, string> replacements;
    private readonly bool removeSemicolons;
    private readonly bool capitalizeFirstLetter;
    private readonly bool appendTerminalPunctuation;
    /// <summary>
    /// Trie keyed by char; a node with Id &gt;= 0 ends a vocabulary piece.
    /// </summary>
    private readonly Node root = new();
    private readonly List<string> vocabulary = [];
    /// <summary>
    /// Maps each byte value to the id of its &lt;0xHH&gt; piece; the constructor requires all 256
    /// to be present.
    /// </summary>
    private readonly Dictionary<byte, int> bytes = [];
    /// <summary>
    /// Score for an uncovered character, set 10 below the lowest vocabulary score so a fallback
    /// span costs more than any single known piece.
    /// </summary>
    private readonly double unknownScore;

    /// <summary>
    /// Throws InvalidDataException unless the model is Unigram with byte_fallback and a Metaspace
    /// pre-tokenizer, the vocabulary is valid, and padding of short inputs is off.
    /// </summary>
    internal PocketTokenizer(string tokenizer, JsonElement bundle)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(tokenizer));
        var model = document.RootElement.GetProperty("model");
        if (model.GetProperty("type").GetString() != "Unigram" ||
            !model.GetProperty("byte_fallback").GetBoolean() ||
            document.RootElement.GetProperty("pre_tokenizer").GetProperty("type").GetString() != "Metaspace")
            throw new InvalidDataException("Tokenizer Pocket non supportato.");
        // Starts at 0, so unknownScore is at most -10 even if every score is positive.
        double minScore = 0;
        var index = 0;
        foreach (var entry in model.GetProperty("vocab").EnumerateArray())
        {
            var piece = entry[0].GetString()!;
            vocabulary.Add(piece);
            var score = entry[1].GetDouble();
            minScore = Math.Min(minScore, score);
            // Byte pieces have the form <0xHH>, six chars exactly; they go only into the byte
            // table, so the search reaches them only through fallback.
            if (piece.StartsWith("<0x", StringComparison.Ordinal) && piece.Length == 6)
                bytes[byte.Parse(piece.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)] = index;
            else if (index >= 4)
            {
                var node = root;
                foreach (var character in piece)
                {
                    if (!node.Next.TryGetValue(character, out var next)) node.Next[character] = next = new Node();
                    node = next;
                }
                node.Id = index;
                node.Score = score;
            }
            index++;
        }
        // The vocabulary must have exactly 4000 entries, including all 256 byte pieces.
        if (bytes.Count != 256 || index != 4000)
            throw new InvalidDataException("Vocabolario Pocket non valido.");
        unknownScore = minScore - 10;
        replacements = bundle.GetProperty("replace_characters").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);
        PocketStableFrontend.Apply(replacements, bundle);
        removeSemicolons = bundle.GetProperty("remove_semicolons").GetBoolean();
        capitalizeFirstLetter = bundle.GetProperty("capitalize_first_letter").GetBoolean();
        appendTerminalPunctuation = bundle.GetProperty("append_terminal_punctuation").GetBoolean();
        if (bundle.GetProperty("pad_with_spaces_for_short_inputs").GetBoolean())
            throw new InvalidDataException("Frontend Pocket non supportato.");
    }

    /// <summary>
    /// Spaces become ▁ and empty runs are dropped, so "ciao  mondo" is encoded as "▁ciao" then
    /// "▁mondo". Empty or all-space text gives an empty array.
    /// </summary>
    internal long[] Encode(string text)
    {
        var result = new List<long>();
        foreach (var word in text.Replace(' ', '▁').Split('▁', StringSplitOptions.RemoveEmptyEntries))
            EncodeWord("▁" + word, result);
        return [.. result];
    }

    /// <summary>Restituisce i byte UTF-8 del token Unigram, compresi quelli sottodimensionati come frammenti UTF-8.</summary>
    internal byte[] TokenBytes(long token)
    {
        // Ids below 4 are special tokens with no text, so they are rejected along with
        // out-of-range ids.
        if (token < 4 || token >= vocabulary.Count)
            throw new InvalidDataException("Invalid Pocket token for word timing.");
        var piece = vocabulary[(int)token];
        // A byte piece yields its single byte, which may be only part of a multi-byte character;
        // other pieces turn ▁ back into a space.
        return piece.StartsWith("<0x", StringComparison.Ordinal) && piece.Length == 6
            ? [byte.Parse(piece.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)]
            : Encoding.UTF8.GetBytes(piece.Replace('▁', ' '));
    }

    private void EncodeWord(string text, List<long> output)
    {
        // score[i] is the best total for segmenting the first i chars. previous and previousId
        // hold the start and the piece id of the last segment ending at i, with -1 marking byte
        // fallback.
        var score = Enumerable.Repeat(double.NegativeInfinity, text.Length + 1).ToArray();
        var previous = new int[text.Length + 1];
        var previousId = new int[text.Length + 1];
        score[0] = 0;
        for (var position = 0; position < text.Length; position++)
        {
            // Skips unreachable positions and the second half of a surrogate pair, so no segment
            // starts inside a pair.
            if (double.IsNegativeInfinity(score[position]) || char.IsLowSurrogate(text[position])) continue;
            var matched = false;
            // A valid surrogate pair counts as one two-char unit for fallback.
            var minimumLength = char.IsHighSurrogate(text[position]) && position + 1 < text.Length && char.IsLowSurrogate(text[position + 1]) ? 2 : 1;
            var node = root;
            // Walks the trie along the text; each node with an Id is a piece text[position..end]
            // that ends at end + 1.
            for (var end = position; end < text.Length && node.Next.TryGetValue(text[end], out node); end++)
            {
                if (node.Id < 0) continue;
                // Set only when a piece covers exactly the first character or pair; longer pieces
                // alone still allow fallback.
                matched |= end + 1 == position + minimumLength;
                var candidate = score[position] + node.Score;
                // Strict comparison keeps the first path found on a tie.
                if (candidate <= score[end + 1]) continue;
                score[end + 1] = candidate;
                previous[end + 1] = position;
                previousId[end + 1] = node.Id;
            }
            // No piece covers this character, so it spans minimumLength as an unknown segment at
            // unknownScore, unless the existing path there scores better.
            if (!matched && score[position] + unknownScore > score[position + minimumLength])
            {
                score[position + minimumLength] = score[position] + unknownScore;
                previous[position + minimumLength] = position;
                previousId[position + minimumLength] = -1;
            }
        }

        // Traces back from the end. A fallback segment becomes one byte id per UTF-8 byte, so "é"
        // gives two ids.
        var reversed = new List<long[]>();
        var endIndex = text.Length;
        while (endIndex > 0)
        {
            var startIndex = previous[endIndex];
            // Stops on an unreachable end or a back-pointer that does not move left, which would
            // otherwise loop forever.
            if (startIndex >= endIndex || double.IsNegativeInfinity(score[endIndex]))
                throw new InvalidDataException("Testo Pocket non codificabile.");
            var tokens = previousId[endIndex] < 0
                ? Encoding.UTF8.GetBytes(text[startIndex..endIndex]).Select(b => (long)bytes[b]).ToArray()
                : [previousId[endIndex]];
            reversed.Add(tokens);
            endIndex = previous[endIndex];
        }
        // Segments were collected end first, so they are added in reverse.
        for (var i = reversed.Count - 1; i >= 0; i--) output.AddRange(reversed[i]);
    }

    private string Prepare(string text)
    {
        // Replacements run in dictionary order with ordinal matching, each one on the previous
        // one's output.
        foreach (var replacement in replacements)
            text = text.Replace(replacement.Key, replacement.Value, StringComparison.Ordinal);

        // Alcuni eBook usano una pausa errata tipo `.,` dopo la punteggiatura finale.
        text = Regex.Replace(text, "\\s+", " ").Trim();
        // Drops a comma, semicolon or colon that follows terminal punctuation, so "fine.," becomes
        // "fine.".
        text = Regex.Replace(text, "([.!?…])\\s*[,;:]", "$1");
        if (removeSemicolons) text = text.Replace(';', ',');
        // Returns before text[0] is read on empty input.
        if (text.Length == 0) return text;
        if (capitalizeFirstLetter) text = char.ToUpperInvariant(text[0]) + text[1..];
        // Closing quotes, brackets and spaces are set aside so the period goes inside them: `disse
        // "ciao"` becomes `disse "ciao."`.
        var visibleEnd = text.TrimEnd(new[] { '"', '\'', '”', '’', ')', ']', '»', ' ' });
        if (appendTerminalPunctuation && visibleEnd.Length > 0 && !".!?…".Contains(visibleEnd[^1]))
        {
            // A trailing comma, colon or dash is replaced rather than followed, so "amen:" becomes
            // "amen.".
            if (",;:-–—".Contains(visibleEnd[^1]))
                // "amen:" non esiste nel vocabolario; mantiene "amen" invece di generare [UNK].
                text = visibleEnd.TrimEnd(',', ';', ':', '-', '–', '—', ' ') + "." + text[visibleEnd.Length..];
            else text = visibleEnd + "." + text[visibleEnd.Length..];
        }
        return text;
    }

    internal IReadOnlyList<Chunk> Chunks(string text)
    {
        text = Prepare(text);
        if (text.Length == 0) return [];
        var chunks = new List<Chunk>();
        Chunk? pending = null;
        // FramesAfterEos is 5 for texts of four words or fewer and 3 otherwise.
        Chunk Make(string value) => new(value, Encode(value),
            value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4 ? 5 : 3);
        void Flush() { if (pending is not null) chunks.Add(pending); pending = null; }
        // Tries to merge value into pending. If the merged text encodes to more than 50 tokens,
        // pending is flushed and value stands alone. Above 110 it is cut by BoundedParts and each
        // part re-enters Append. A result over 50 is emitted at once, otherwise it stays pending
        // for the next merge.
        void Append(string value)
        {
            if (value.Length == 0) return;
            var candidate = Make(pending is null ? value : pending.Text + " " + value);
            if (pending is not null && candidate.Tokens.Length > PreferredTokens)
            {
                // Evita chunk irregolari tipo 48+30. Il modello è instabile con lunghezze squilibrate.
                Flush();
                candidate = Make(value);
            }
            if (candidate.Tokens.Length > MaximumTokens)
            {
                // Il tokenizer usa fallback UTF-8: mai spezzare dentro un surrogato o un byte-token.
                foreach (var part in BoundedParts(value)) Append(part);
                return;
            }
            if (candidate.Tokens.Length > PreferredTokens)
            {
                chunks.Add(candidate);
                pending = null;
            }
            else pending = candidate;
        }
        // A sentence over 50 tokens is isolated by flushes on both sides and split at commas,
        // colons and semicolons. Any block still over 50 is split again at dashes.
        foreach (var sentence in ReadingSentences.Split(text))
        {
            var value = text.Substring(sentence.Start, sentence.Length).Trim();
            if (Encode(value).Length <= PreferredTokens)
                Append(value);
            else
            {
                Flush();
                foreach (var block in PauseParts(value, false))
                {
                    if (Encode(block).Length <= PreferredTokens)
                        Append(block);
                    else
                        // Le pause sono un limite forte: meglio due frasi intere nel chunk locale
                        // che una di esse separata su inizio/fine pagina.
                        foreach (var part in PauseParts(block, true)) Append(part);
                }
                Flush();
            }
        }
        Flush();
        return chunks;
    }

    /// <summary>
    /// Cuts only after some text has been seen since the last cut and before the last content
    /// character, so trailing punctuation never forms a piece of its own.
    /// </summary>
    private static IEnumerable<string> PauseParts(string value, bool dashes)
    {
        var start = 0; var lastContent = value.Length - 1; var seenText = false;
        while (lastContent >= 0 && (char.IsPunctuation(value[lastContent]) || char.IsWhiteSpace(value[lastContent]))) lastContent--;
        for (var index = 0; index < value.Length; index++)
        {
            if (!char.IsPunctuation(value[index]) && !char.IsWhiteSpace(value[index])) seenText = true;
            // An en or em dash counts except between digits, as in "10–20"; a hyphen counts only
            // with whitespace on both sides.
            var actualDash = value[index] is '–' or '—'
                ? index <= 0 || index + 1 >= value.Length ||
                  !char.IsDigit(value[index - 1]) || !char.IsDigit(value[index + 1])
                : value[index] == '-' && index > 0 && index + 1 < value.Length &&
                  char.IsWhiteSpace(value[index - 1]) && char.IsWhiteSpace(value[index + 1]);
            if (seenText && index < lastContent && (dashes ? actualDash : value[index] is ',' or ':' or ';'))
            {
                // A comma or colon between digits, as in "1,5" or "10:30", is not a cut.
                if (!(value[index] is ',' or ':') || index <= 0 || index + 1 >= value.Length ||
                    !char.IsDigit(value[index - 1]) || !char.IsDigit(value[index + 1]))
                {
                var end = index + 1;
                while (end < value.Length && (dashes ? ",;:\"'”’)]»–—" : ",;:\"'”’)]»").Contains(value[end])) end++;
                yield return value[start..end].Trim();
                start = end;
                // The loop's increment resumes scanning at end.
                index = end - 1;
                seenText = false;
                }
            }
        }
        // Holds the text after the last cut, including any trailing punctuation.
        var remainder = value[start..].Trim();
        if (remainder.Length > 0) yield return remainder;
    }

    // Stesso rispetto dei confini Unicode usato dal tokenizer: niente separatori di bytes interi.
    private IEnumerable<string> BoundedParts(string value)
    {
        // Packs words greedily while their space-joined text encodes to at most 110 tokens.
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = "";
        foreach (var word in words)
        {
            // A word over the limit on its own is cut rune by rune: the longest prefix that fits
            // is yielded, again and again until the rest fits. Cuts fall between runes, never
            // inside a surrogate pair.
            if (Encode(word).Length > MaximumTokens)
            {
                if (current.Length > 0) yield return current;
                var offset = 0;
                while (offset < word.Length)
                {
                    if (Encode(word[offset..]).Length <= MaximumTokens)
                    {
                        yield return word[offset..];
                        break;
                    }
                    var end = offset;
                    foreach (var rune in word[offset..].EnumerateRunes())
                    {
                        var next = end + rune.Utf16SequenceLength;
                        if (Encode(word[offset..next]).Length > MaximumTokens) break;
                        end = next;
                    }
                    yield return word[offset..end];
                    offset = end;
                }
                // After a long word, packing starts over with an empty buffer.
                current = "";
                continue;
            }
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (Encode(candidate).Length > MaximumTokens)
            {
                // current is not empty here, because a single word that exceeds the limit took the
                // branch above.
                yield return current;
                current = word;
            }
            else current = candidate;
        }
        if (current.Length > 0) yield return current;
    }

    private sealed class Node
    {
        internal Dictionary<char, Node> Next { get; } = [];
        internal double Score;
        /// <summary>
        /// -1 marks a trie prefix that is not a complete piece.
        /// </summary>
        internal int Id = -1;
    }
    /// <summary>
    /// Holds the chunk text, its token ids, and the FramesAfterEos count chosen by Make.
    /// </summary>
    internal sealed record Chunk(string Text, long[] Tokens, int FramesAfterEos);
}
