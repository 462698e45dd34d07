/*
 * Manages the native files of Pocket voice models. It looks up each model's descriptor in an
 * embedded catalogue, installs weights, tokenizer and bundle from the voice server, checks whether
 * an install is complete, and deletes shared weights that no installed model still names. Weights
 * live once per hash in a .rust-weights folder beside the model directories, so WeightPath,
 * Complete, InstallAsync and PruneWeights all derive that path the same way. The rust-model.json
 * file in a model directory holds the descriptor and is what Complete and PruneWeights read back.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanriRix.Maui;

internal static class PocketNativeAssets
{
    /// <summary>
    /// The embedded catalogue is parsed on first use and then kept for the process lifetime; a
    /// missing resource throws on that first access.
    /// </summary>
    private static readonly Lazy<JsonDocument> Registry = new(() =>
        JsonDocument.Parse(typeof(PocketNativeAssets).Assembly
                              .GetManifestResourceStream("Leggio.PocketModels.models.json")
                          ?? throw new InvalidDataException("Metadati dei modelli Pocket mancanti.")));

    /// <summary>
    /// A model matches only when both id and package hash agree; with no match the result is a
    /// default element whose ValueKind is Undefined.
    /// </summary>
    internal static JsonElement Descriptor(SharedVoiceModel model) =>
        Registry.Value.RootElement.GetProperty("models").EnumerateArray()
                .FirstOrDefault(m => m.GetProperty("id").GetString() == model.Id
                                     && m.GetProperty("packageSha256").GetString() == model.Sha256);

    internal static long DownloadSize(SharedVoiceModel model)
    {
        JsonElement descriptor = Descriptor(model);
        // Models absent from the catalogue report their own SizeBytes, and catalogued ones report
        // the weights size.
        return descriptor.ValueKind == JsonValueKind.Undefined
            ? model.SizeBytes
            : descriptor.GetProperty("source").GetProperty("source")
                        .GetProperty("weights").GetProperty("sizeBytes").GetInt64();
    }

    internal static string WeightPath(string directory, JsonElement descriptor)
    {
        string hash = descriptor.GetProperty("source").GetProperty("source")
                        .GetProperty("weights").GetProperty("sha256").GetString() ?? "";
        // The hash becomes a filename, so anything other than 64 hex digits is refused before it
        // reaches a path.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Checksum Pocket non valido.");
        // The weights folder is a sibling of the model directory: for sharedRoot/voice it is
        // sharedRoot/.rust-weights/<hash>.safetensors.
        return Path.Combine(Path.GetDirectoryName(directory)!, ".rust-weights",
                            hash + ".safetensors");
    }

    internal static bool Complete(string directory)
    {
        string runtime = Path.Combine(directory, "rust-model.json");
        if (!File.Exists(runtime)) return false;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(runtime));
        JsonElement root = document.RootElement;
        using var bundle = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, "bundle.json")));
        // An edited or replaced bundle.json makes the install incomplete, while a missing one
        // throws FileNotFoundException instead of returning false.
        if (!JsonElement.DeepEquals(bundle.RootElement, root.GetProperty("bundle"))) return false;
        string precision = PocketModelFiles.Precision(bundle.RootElement);
        // fp16 passes Precision but is not accepted here, so such a bundle never counts as
        // complete.
        if (precision is not ("int8" or "selective-int8" or "fp32")) return false;
        JsonElement weights = root.GetProperty("source").GetProperty("source").GetProperty("weights");
        // Weights are checked by size only; their hash is verified at download time.
        return File.Exists(Path.Combine(directory, "tokenizer.json"))
               && new FileInfo(WeightPath(directory, root)) is { Exists: true } weight
               && weight.Length == weights.GetProperty("sizeBytes").GetInt64();
    }

    internal static async Task<JsonElement> FromPackageAsync(SharedVoiceModel model,
        string directory, CancellationToken cancellation)
    {
        string sourceManifest = await File.ReadAllTextAsync(Path.Combine(directory, "source-manifest.json"),
                                                         cancellation);
        using JsonDocument sourceDocument = JsonDocument.Parse(sourceManifest);
        using JsonDocument bundleDocument = JsonDocument.Parse(await File.ReadAllTextAsync(
            Path.Combine(directory, "bundle.json"), cancellation));
        string tokenizerSha = await HashAsync(Path.Combine(directory, "tokenizer.json"), cancellation);
        // Web defaults give camelCase names (id, sha256, source, bundle, tokenizerSha256), which
        // is the shape Complete and WeightPath read, so the source manifest must itself hold a
        // source object with weights.
        return JsonSerializer.SerializeToElement(new
        {
            model.Id,
            model.Sha256,
            Source = sourceDocument.RootElement,
            Bundle = bundleDocument.RootElement,
            TokenizerSha256 = tokenizerSha
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    /// <summary>
    /// Installs a model's native files into directory: the weights once into the shared weights
    /// folder under sharedRoot, the tokenizer and bundle when the package did not bring them, and
    /// rust-model.json with the descriptor that Complete and WeightPath read back. Each download is
    /// checked against its catalogued size and hash.
    /// </summary>
    internal static async Task InstallAsync(JsonElement descriptor, string directory, string sharedRoot,
        HttpClient http, IProgress<(string Phase, double Fraction)> progress, CancellationToken cancellation,
        int channelVersion)
    {
        Directory.CreateDirectory(directory);
        JsonElement files = descriptor.GetProperty("source").GetProperty("source");
        JsonElement weights = files.GetProperty("weights");
        // Passing sharedRoot/id makes WeightPath resolve to sharedRoot/.rust-weights whatever
        // directory is.
        string weightPath = WeightPath(Path.Combine(sharedRoot, descriptor.GetProperty("id").GetString()!), descriptor);
        // Weights already shared by another model with the same hash are reused.
        if (new FileInfo(weightPath) is not { Exists: true } existing
            || existing.Length != weights.GetProperty("sizeBytes").GetInt64())
            await DownloadAsync(weights, weightPath, http, progress, cancellation, channelVersion);
        string tokenizer = Path.Combine(directory, "tokenizer.json");
        if (!File.Exists(tokenizer))
            await DownloadAsync(files.GetProperty("tokenizer"), tokenizer, http, progress, cancellation, channelVersion);
        string bundle = Path.Combine(directory, "bundle.json");
        // An existing bundle.json is kept, and Complete later returns false if it differs from the
        // descriptor's bundle.
        if (!File.Exists(bundle))
            await File.WriteAllTextAsync(bundle, descriptor.GetProperty("bundle").GetRawText(), cancellation);
        // rust-model.json is written last, so an install interrupted before this point still reads
        // as incomplete.
        await File.WriteAllTextAsync(Path.Combine(directory, "rust-model.json"), descriptor.GetRawText(), cancellation);
        progress.Report(("Installazione", 1));
    }

    private static async Task DownloadAsync(JsonElement file, string destination, HttpClient http,
        IProgress<(string Phase, double Fraction)> progress, CancellationToken cancellation, int channelVersion)
    {
        long size = file.GetProperty("sizeBytes").GetInt64();
        string path = file.GetProperty("path").GetString() ?? throw new InvalidDataException(UiText.VoiceArchiveInvalid);
        // Data goes to a .part file and replaces the destination only after both size and hash
        // match.
        string partial = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using (var response = await http.GetAsync(new Uri(VoiceCatalogStore.Server, $"{path}?channelVersion={channelVersion}"),
                   HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            await using var output = File.Create(partial);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
            {
                total += read;
                // A response longer or shorter than the catalogued size is refused.
                if (total > size) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                // A zero catalogued size throws on the first byte above, so this fraction never
                // divides by zero.
                progress.Report(("Download", (double)total / size));
            }
            if (total != size) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
        }
        // The catalogue hash may use either letter case, while HashAsync yields lowercase hex.
        if (!string.Equals(await HashAsync(partial, cancellation), file.GetProperty("sha256").GetString(),
                StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            throw new InvalidDataException(UiText.VoiceArchiveInvalid);
        }
        File.Move(partial, destination, overwrite: true);
    }

    internal static void PruneWeights(string sharedRoot)
    {
        string storage = Path.Combine(sharedRoot, ".rust-weights");
        if (!Directory.Exists(storage)) return;
        // Every subdirectory with a rust-model.json protects the weights it names, and each
        // protected path is built by WeightPath so that its string matches the enumerated file
        // paths under ordinal comparison.
        HashSet<string> protectedWeights = new(StringComparer.Ordinal);
        foreach (string nested in Directory.EnumerateDirectories(sharedRoot))
        {
            string path = Path.Combine(nested, "rust-model.json");
            if (!File.Exists(path)) continue;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
            protectedWeights.Add(WeightPath(nested, document.RootElement));
        }
        foreach (string weight in Directory.EnumerateFiles(storage, "*.safetensors"))
        {
            // Files not named by any installed model are deleted, including ones downloaded for
            // models whose rust-model.json was never written.
            if (!protectedWeights.Contains(weight)) File.Delete(weight);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellation)
    {
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellation));
    }
}
