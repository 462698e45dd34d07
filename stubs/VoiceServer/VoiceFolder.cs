// Stands in for the voice catalog's published content: builds the folder VoiceCatalogServer serves,
// with one piper voice, one kokoro voice and one pocket voice (plus the pocket voices' shared model
// package and its weights), each archive holding the files the app's loaders check
// (VoiceCatalogStore.ReadAssets, PocketNativeAssets.FromPackageAsync/InstallAsync/Complete,
// PocketTokenizer, PocketModelConfiguration, PocketTtsRuntime.Load). Model files are placeholders:
// the stand-in engines in stubs/native read no weights. The catalog (platform "ios") carries sizes
// and SHA-256 computed from the archives written. Archives are deterministic: the same options give
// the same bytes, hashes and ETag.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Leggio.VoiceServer;

public sealed record VoiceFolderOptions
{
    /// <summary>Version of every voice; publishing a higher one offers the app an update.</summary>
    public int Version { get; init; } = 1;
    /// <summary>Version of the shared Pocket model.</summary>
    public int ModelVersion { get; init; } = 1;
    /// <summary>Also list a piper voice whose archive does not match its catalogued SHA-256.</summary>
    public bool Broken { get; init; }
}

public static class VoiceFolder
{
    public const string PiperId = "it-prova-piper";
    public const string KokoroId = "it-prova-kokoro";
    public const string PocketId = "it-prova-pocket";
    public const string PocketModelId = "pocket-it";
    public const string BrokenId = "it-prova-guasta";

    static readonly DateTimeOffset Stamp = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Writes the catalog and archives under root (voices/ios/index.json, voices/models/...).</summary>
    public static void Make(string root, VoiceFolderOptions? options = null)
    {
        options ??= new();
        if (options.Version < 1 || options.ModelVersion < 1) throw new ArgumentOutOfRangeException(nameof(options), "versions start at 1");
        string models = Path.Combine(root, "voices", "models");
        Directory.CreateDirectory(models);
        Directory.CreateDirectory(Path.Combine(root, "voices", "ios"));
        int v = options.Version;

        var voices = new JsonArray
        {
            Voice(root, PiperId, "Prova Piper", "it-IT", "medium", "piper", 1, v, PiperFiles(PiperId, v)),
            Voice(root, KokoroId, "Kokoro Prova Kokoro", "it-IT", "high", "kokoro", 1, v, KokoroFiles(KokoroId, v)),
        };
        JsonObject model = PocketModel(root, options.ModelVersion);
        JsonObject pocket = Voice(root, PocketId, "Prova Pocket", "it-IT", "high", "pocket", 4, v, PocketVoiceFiles(PocketId, v));
        pocket["model"] = model;
        voices.Add(pocket);
        if (options.Broken)
        {
            JsonObject broken = Voice(root, BrokenId, "Prova Piper guasta", "it-IT", "low", "piper", 1, v, PiperFiles(BrokenId, v));
            // The archive is damaged after its hash was catalogued: same size, other bytes.
            string archive = Path.Combine(root, broken["path"]!.GetValue<string>());
            byte[] bytes = File.ReadAllBytes(archive);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(archive, bytes);
            voices.Add(broken);
        }

        var catalog = new JsonObject { ["platform"] = "ios", ["voices"] = voices };
        WriteAtomically(Path.Combine(root, "voices", "ios", "index.json"), Encoding.UTF8.GetBytes(catalog.ToJsonString(Indented)));
    }

    static JsonObject Voice(string root, string id, string name, string language, string quality, string engine, int channel, int version,
        IEnumerable<(string Name, byte[] Bytes)> files)
    {
        string path = $"voices/models/{id}-v{version}.zip";
        var (size, sha) = WriteZip(Path.Combine(root, path), files);
        return new JsonObject
        {
            ["id"] = id, ["name"] = name, ["language"] = language, ["quality"] = quality,
            ["path"] = path, ["sizeBytes"] = size, ["sha256"] = sha,
            ["engine"] = engine, ["channelVersion"] = channel, ["version"] = version,
        };
    }

    // ---- piper and kokoro: *.onnx, tokens.txt, espeak-ng-data/phondata (ReadAssets) ----

    static IEnumerable<(string, byte[])> PiperFiles(string id, int version)
    {
        yield return ("model.onnx", Placeholder($"{id} model v{version}", 3 << 20));
        yield return ("model.onnx.json", Json(new { audio = new { sample_rate = 22050 }, espeak = new { voice = "it" }, language = new { code = "it_IT" }, dataset = id, placeholder = true }));
        yield return ("tokens.txt", Tokens());
        foreach (var file in EspeakData()) yield return file;
        yield return ("VERSION", Encoding.UTF8.GetBytes($"{version}\n"));
    }

    static IEnumerable<(string, byte[])> KokoroFiles(string id, int version)
    {
        yield return ("model.onnx", Placeholder($"{id} model v{version}", 4 << 20));
        yield return ("voices.bin", Placeholder($"{id} voices v{version}", 512 << 10));
        yield return ("tokens.txt", Tokens());
        yield return ("runtime.json", Json(new { engine = "kokoro", language = "it", speakerId = 3 }));
        foreach (var file in EspeakData()) yield return file;
        yield return ("VERSION", Encoding.UTF8.GetBytes($"{version}\n"));
    }

    static IEnumerable<(string, byte[])> EspeakData()
    {
        foreach (string name in new[] { "phondata", "phonindex", "phontab", "intonations", "it_dict" })
            yield return ("espeak-ng-data/" + name, Placeholder("espeak-ng-data " + name, 1024));
    }

    /// <summary>Piper-style token table, "symbol id" per line.</summary>
    static byte[] Tokens()
    {
        var text = new StringBuilder();
        string symbols = "_^$ !'(),-.:;?abcdefghijklmnopqrstuvwxyzàèéìòù";
        for (int i = 0; i < symbols.Length; i++) text.Append(symbols[i]).Append(' ').Append(i).Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    // ---- pocket: runtime.json + voice.bin per voice (ReadAssets), a shared model package ----

    static IEnumerable<(string, byte[])> PocketVoiceFiles(string id, int version)
    {
        yield return ("runtime.json", Json(new { engine = "pocket", language = "it", speakerId = 0, modelId = PocketModelId }));
        yield return ("voice.bin", Placeholder($"{id} voice v{version}", 256 << 10));
        yield return ("VERSION", Encoding.UTF8.GetBytes($"{version}\n"));
    }

    /// <summary>
    /// The shared model package (source-manifest.json, bundle.json, tokenizer.json, read by
    /// PocketNativeAssets.FromPackageAsync) and, beside it, the weights and tokenizer its manifest
    /// names (downloaded by PocketNativeAssets.InstallAsync). Returns the catalog's model entry.
    /// </summary>
    static JsonObject PocketModel(string root, int version)
    {
        string prefix = $"voices/models/{PocketModelId}-v{version}";
        byte[] weights = SafeTensors($"{PocketModelId} weights v{version}");
        string weightsSha = Sha(weights);
        string weightsPath = $"{prefix}-{weightsSha[..16]}.safetensors";
        WriteAtomically(Path.Combine(root, weightsPath), weights);
        byte[] tokenizer = PocketTokenizerJson();
        string tokenizerPath = $"{prefix}-tokenizer.json";
        WriteAtomically(Path.Combine(root, tokenizerPath), tokenizer);
        var manifest = new
        {
            source = new
            {
                weights = new { path = weightsPath, sizeBytes = weights.Length, sha256 = weightsSha },
                tokenizer = new { path = tokenizerPath, sizeBytes = tokenizer.Length, sha256 = Sha(tokenizer) },
                resolvedConfig = new { sampleRate = 24000, frameRate = 12.5, latentDim = 32, placeholder = true },
            },
        };
        var bundle = new Dictionary<string, object>
        {
            ["language"] = "it",
            ["precision"] = "int8",
            ["replace_characters"] = new Dictionary<string, string> { ["’"] = "'" },
            ["remove_semicolons"] = false,
            ["capitalize_first_letter"] = true,
            ["append_terminal_punctuation"] = true,
            ["pad_with_spaces_for_short_inputs"] = false,
            ["latent_dim"] = 32,
            ["conditioning_dim"] = 1024,
            ["text_embedding_dim"] = 1024,
            ["temperature"] = 0.7,
            ["eos_threshold"] = -4.0,
            ["sampler_decode_steps"] = 1,
            ["flow_type"] = "lsd",
        };
        string path = $"{prefix}.zip";
        var (size, sha) = WriteZip(Path.Combine(root, path), new[]
        {
            ("source-manifest.json", Json(manifest)),
            ("bundle.json", Json(bundle)),
            ("tokenizer.json", tokenizer),
        });
        return new JsonObject { ["id"] = PocketModelId, ["path"] = path, ["sizeBytes"] = size, ["sha256"] = sha, ["version"] = version };
    }

    /// <summary>A minimal valid safetensors file: one zero F32 tensor and a metadata note.</summary>
    static byte[] SafeTensors(string note)
    {
        const int floats = 1 << 20;
        string header = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["__metadata__"] = new Dictionary<string, string> { ["note"] = "placeholder: " + note },
            ["placeholder"] = new { dtype = "F32", shape = new[] { floats }, data_offsets = new[] { 0, floats * 4 } },
        });
        header = header.PadRight((header.Length + 7) / 8 * 8);
        byte[] json = Encoding.UTF8.GetBytes(header);
        var bytes = new byte[8 + json.Length + floats * 4];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), (ulong)json.Length);
        json.CopyTo(bytes, 8);
        return bytes;
    }

    /// <summary>
    /// A Unigram tokenizer with byte fallback and a Metaspace pre-tokenizer, as PocketTokenizer
    /// requires: exactly 4000 pieces, 4 specials, the 256 byte pieces, then single characters,
    /// letter pairs and triples (with and without the word marker).
    /// </summary>
    static byte[] PocketTokenizerJson()
    {
        var vocab = new List<(string Piece, double Score)> { ("<unk>", 0), ("<s>", 0), ("</s>", 0), ("<pad>", 0) };
        for (int b = 0; b < 256; b++) vocab.Add(($"<0x{b:X2}>", 0));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string piece) { if (vocab.Count < 4000 && seen.Add(piece)) vocab.Add((piece, -1.0 - 0.1 / piece.Length)); }
        Add("▁");
        const string letters = "abcdefghijklmnopqrstuvwxyz";
        string characters = letters + letters.ToUpperInvariant() + "0123456789àèéìíòóùúÀÈÉÌÒÙçÇ.,;:!?'\"()[]-–—…’‘“”«»/%&@#*+=";
        foreach (char c in characters) { Add(c.ToString()); Add("▁" + c); }
        foreach (char a in letters) foreach (char b in letters) { Add("" + a + b); Add("▁" + a + b); }
        foreach (char a in letters) foreach (char b in letters) foreach (char c in letters) Add("▁" + a + b + c);
        if (vocab.Count != 4000) throw new InvalidOperationException("vocabulary size " + vocab.Count);
        var tokenizer = new
        {
            version = "1.0",
            normalizer = (object?)null,
            pre_tokenizer = new { type = "Metaspace", replacement = "▁", prepend_scheme = "always", split = true },
            decoder = new { type = "Metaspace", replacement = "▁", prepend_scheme = "always", split = true },
            model = new { type = "Unigram", unk_id = 0, byte_fallback = true, vocab = vocab.Select(v => new object[] { v.Piece, v.Score }).ToArray() },
        };
        return JsonSerializer.SerializeToUtf8Bytes(tokenizer);
    }

    // ---- helpers ----

    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Indented);

    /// <summary>Deterministic filler: a note, then bytes from a SHA-256 chain (not compressible).</summary>
    static byte[] Placeholder(string note, int size)
    {
        var bytes = new byte[size];
        int header = Encoding.UTF8.GetBytes("placeholder for the stand-in engines: " + note + "\n", bytes);
        byte[] block = SHA256.HashData(Encoding.UTF8.GetBytes(note));
        for (int at = header; at < size; at += block.Length)
        {
            block = SHA256.HashData(block);
            block.AsSpan(0, Math.Min(block.Length, size - at)).CopyTo(bytes.AsSpan(at));
        }
        return bytes;
    }

    static (long Size, string Sha) WriteZip(string path, IEnumerable<(string Name, byte[] Bytes)> files)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, bytes) in files)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = Stamp;
                using var output = entry.Open();
                output.Write(bytes);
            }
        }
        byte[] archive = memory.ToArray();
        WriteAtomically(path, archive);
        return (archive.Length, Sha(archive));
    }

    static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Written beside and moved into place, so a running server never serves half a file.</summary>
    static void WriteAtomically(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}
