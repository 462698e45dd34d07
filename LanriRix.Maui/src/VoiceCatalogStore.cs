/*
 * Keeps the catalog of downloadable voices for the piper, kokoro and pocket engines, and installs,
 * updates and removes their files under Root. RefreshAsync fills Voices from the disk cache, the
 * bundled index or the server under refreshGate, while install, removal and
 * WithInstalledVoiceAsync take installGate, and installing takes installGate before it refreshes.
 * Each installed voice directory holds a manifest, and older directories without one are
 * recognised from their files and given one during refresh. Packages are downloaded into a staging
 * directory, checked for size and SHA-256, extracted and validated, then swapped in with the old
 * directory kept aside for rollback. Pocket voices share model directories under .models, which
 * are pruned once no manifest references them.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Leggio.Documents.Speech;

namespace LanriRix.Maui;

public sealed class VoiceCatalogStore
{
 /// <summary>
 /// The trailing slash is forced because relative Uri resolution replaces the base's last path
 /// segment when the base lacks one.
 /// </summary>
 public static readonly Uri Server = new(Environment.GetEnvironmentVariable("LEGGIO_VOICE_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') + "/" : "https://voice-catalog.example/");
 /// <summary>
 /// Shared instance built from the app data folder, the bundled voices-index.json as fallback, the
 /// default engine set and the current channel version.
 /// </summary>
 public static VoiceCatalogStore Current { get; } = new(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "Voices"), new() { Timeout = TimeSpan.FromMinutes(10) }, () => Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("voices-index.json"), null, CurrentChannelVersion);
 internal const int CurrentChannelVersion = 4;

 readonly HttpClient http;
 readonly Func<Task<Stream>> fallbackLoader;
 /// <summary>
 /// Engines accepted from the catalog and from manifests; an entry whose engine is missing here is
 /// filtered out or treated as not installed.
 /// </summary>
 readonly HashSet<string> engines;
 /// <summary>
 /// Highest channel this client accepts. It is sent on every request, and catalog entries or
 /// manifests with a higher channel are dropped.
 /// </summary>
 readonly int channelVersion;
 /// <summary>
 /// True only once Voices came from the disk cache or the server; the bundled fallback leaves it
 /// false.
 /// </summary>
 bool hasDownloadedCatalog;
 /// <summary>
 /// Both values are read back from the cache file's _channelVersion and _etag fields; a conditional
 /// request is sent only when the channel equals channelVersion and an ETag exists.
 /// </summary>
 int? cachedChannelVersion;
 string? catalogETag;
 /// <summary>
 /// Reset at the start of each refresh and set only when the server answered 200 or a valid 304, so
 /// automatic updates never run on cache or bundled data alone.
 /// </summary>
 bool catalogConfirmed;
 internal const string InstalledManifestName = ".installed.json";
 Task? startupUpdate;
 /// <summary>
 /// Lock order is installGate then refreshGate, since InstallCoreAsync refreshes while holding
 /// installGate; taking them the other way round could deadlock.
 /// </summary>
 readonly SemaphoreSlim refreshGate = new(1);
 readonly SemaphoreSlim installGate = new(1);
 readonly CancellationTokenSource automaticUpdatesCancellation = new();
 public List<DownloadVoice> Voices { get; private set; } = [];

 public VoiceCatalogStore(string root, HttpClient http, Func<Task<Stream>> fallbackLoader, IEnumerable<string>? supportedEngines = null, int channelVersion = CurrentChannelVersion)
 {
  Root = root;
  this.http = http;
  this.fallbackLoader = fallbackLoader;
  // Values below 1 are clamped, so 0 becomes 1.
  this.channelVersion = Math.Max(1, channelVersion);
  engines = new(supportedEngines ?? ["piper", "kokoro", "pocket"]);
  // Loads the cache synchronously; a missing or invalid cache leaves Voices empty and
  // hasDownloadedCatalog false.
  LoadCachedCatalog();
 }

 /// <summary>
 /// Answers true only after a real catalog was loaded, so an id missing from the bundled fallback
 /// list is not reported as gone.
 /// </summary>
 internal bool IsKnownUnavailable(string selectionId)
 {
  return ReaderPolicy.IsLocalVoice(selectionId)
   && hasDownloadedCatalog
   && !Voices.Any(v => v.SelectionId == selectionId);
 }

 internal event Action? InstallationChanged;
 public string Root { get; }
 string Cache => Path.Combine(Root, "catalog.json");

 /// <summary>
 /// Parse runs first, so a bad cache leaves Voices and the metadata untouched; only listed
 /// exception types are caught and logged.
 /// </summary>
 void LoadCachedCatalog()
 {
  try
  {
   string json = File.ReadAllText(Cache);
   Voices = Parse(json).Voices;
   ReadCacheMetadata(json);
   hasDownloadedCatalog = true;
  }
  catch (Exception error) when (error is IOException or JsonException or InvalidDataException)
  {
   PlaybackLog.WriteException("VoiceCatalogStore.caught", error);
  }
 }

 void ReadCacheMetadata(string json)
 {
  using JsonDocument document = JsonDocument.Parse(json);
  JsonElement root = document.RootElement;
  // A missing or non-integer version becomes null, which never equals channelVersion, so the next
  // refresh does a full download.
  cachedChannelVersion = root.TryGetProperty("_channelVersion", out JsonElement version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out int value) ? value : null;
  catalogETag = root.TryGetProperty("_etag", out JsonElement tag) && tag.ValueKind == JsonValueKind.String ? tag.GetString() : null;
 }

 /// <summary>
 /// Filtering happens before validation, so entries for other engines or newer channels cannot
 /// reject the catalog; any invalid remaining entry rejects the whole document instead. A model is
 /// allowed only on pocket voices, and pocket voices need one plus a supported base language, for
 /// example "it" from "it-IT". Entries sharing a model id and version must carry equal model
 /// records. Per voice id, engine and language must agree and same-version duplicates must be
 /// equal; only the highest version is kept, so id "a" at versions 1 and 2 yields version 2.
 /// </summary>
 VoiceIndex Parse(string json)
 {
  var index = JsonSerializer.Deserialize<VoiceIndex>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
   ?? throw new InvalidDataException(UiText.VoiceCatalogInvalid);
  if (index.Platform != "ios" || index.Voices is null) throw new InvalidDataException(UiText.VoiceCatalogInvalid);
  index = index with { Voices = index.Voices.Where(v => (v.Engine is "piper" or "kokoro" or "pocket") && engines.Contains(v.Engine) && v.ChannelVersion >= 1 && v.ChannelVersion <= channelVersion).ToList() };
  foreach (DownloadVoice voice in index.Voices)
  {
   if (voice.Version < 1 || !ValidPackage(voice.Id, voice.Path, voice.SizeBytes, voice.Sha256)
    || voice.Engine == "pocket" && (!PocketTtsRuntime.SupportsLanguage(voice.Language.Split('-')[0]) || voice.Model is null)
    || voice.Model is { } model && (model.Version < 1 || voice.Engine != "pocket" || !ValidPackage(model.Id, model.Path, model.SizeBytes, model.Sha256)))
    throw new InvalidDataException(UiText.VoiceCatalogInvalid);
  }
  foreach (var group in index.Voices.Where(v => v.Model is not null).GroupBy(v => (v.Model!.Id, v.Model!.Version)))
   if (group.Select(v => v.Model).Distinct().Count() != 1) throw new InvalidDataException(UiText.VoiceCatalogInvalid);
  var compatible = new List<DownloadVoice>();
  foreach (var group in index.Voices.GroupBy(v => v.Id))
  {
   if (group.Select(v => (v.Engine, v.Language)).Distinct().Count() != 1 || group.GroupBy(v => v.Version).Any(revision => revision.Distinct().Count() != 1))
    throw new InvalidDataException(UiText.VoiceCatalogInvalid);
   compatible.Add(group.MaxBy(v => v.Version)!);
  }
  return index with { Voices = compatible };
 }

 /// <summary>
 /// Ids are limited to ASCII letters, digits, '-' and '_'. Size must be between 1 byte and
 /// 1,000,000,000. The hash must be exactly 64 hex digits of either case.
 /// </summary>
 static bool ValidPackage(string id, string path, long size, string sha)
 {
  return !string.IsNullOrEmpty(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
   && IsSupportedArchivePath(path)
   && size is > 0 and <= 1_000_000_000 && sha is { Length: 64 }
   && sha.All(Uri.IsHexDigit);
 }

 /// <summary>
 /// Archive paths are resolved relative to Server, so they must sit under voices/models/, end in
 /// .zip and contain no "..".
 /// </summary>
 internal static bool IsSupportedArchivePath(string? path)
 {
  return !string.IsNullOrEmpty(path) && path.StartsWith("voices/models/", StringComparison.Ordinal)
   && path.EndsWith(".zip", StringComparison.Ordinal) && !path.Contains("..", StringComparison.Ordinal);
 }

 public async Task RefreshAsync(CancellationToken cancellation = default)
 {
  await refreshGate.WaitAsync(cancellation);
  try
  {
  catalogConfirmed = false;
  Directory.CreateDirectory(Root);
  // Only on a first refresh with nothing loaded: the cache is retried, then the bundled index is
  // parsed, which sets Voices but neither hasDownloadedCatalog nor the ETag metadata.
  if (Voices.Count == 0 && !hasDownloadedCatalog)
  {
   try
   {
    string cached = await File.ReadAllTextAsync(Cache, cancellation);
    Voices = Parse(cached).Voices;
    ReadCacheMetadata(cached);
    hasDownloadedCatalog = true;
   }
   catch (Exception error) when (error is IOException or JsonException or InvalidDataException)
   {
    PlaybackLog.WriteException("VoiceCatalogStore.caught", error);
    if (!hasDownloadedCatalog)
    {
     using var fallback = await fallbackLoader();
     string bundled = await new StreamReader(fallback).ReadToEndAsync(cancellation);
     Voices = Parse(bundled).Voices;
    }
   }
  }
  // Runs before the network request so existing folders get manifests based on whichever catalog
  // is loaded now.
  await CaptureLegacyInstallationsAsync(cancellation);
  using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  // The 15-second limit covers both attempts together, and the caller's token still cancels
  // through the link.
  timeout.CancelAfter(TimeSpan.FromSeconds(15));
  // Two attempts with a 500 ms pause between them. If both fail, the method returns normally with
  // Voices unchanged and catalogConfirmed false.
  for (int attempt = 0; attempt < 2; attempt++)
  {
   try
   {
    using var request = new HttpRequestMessage(HttpMethod.Get, CatalogUri());
    if (hasDownloadedCatalog && cachedChannelVersion == channelVersion && !string.IsNullOrEmpty(catalogETag))
     request.Headers.TryAddWithoutValidation("If-None-Match", catalogETag);
    using var response = await http.SendAsync(request, timeout.Token);
    if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
    {
     // A 304 is only valid when the cached catalog it refers to matches this channel; otherwise it
     // counts as a failed attempt.
     if (!hasDownloadedCatalog || cachedChannelVersion != channelVersion || string.IsNullOrEmpty(catalogETag)) throw new HttpRequestException("Unexpected unchanged voice catalog.");
     catalogConfirmed = true;
     return;
    }
    response.EnsureSuccessStatusCode();
    string fresh = await response.Content.ReadAsStringAsync(timeout.Token);
    VoiceIndex index = Parse(fresh);
    // The cache keeps the full server document plus the channel and ETag fields, and it is parsed
    // again on the next load. The ETag string keeps its quotes and is sent back as is.
    JsonObject envelope = JsonNode.Parse(fresh)!.AsObject();
    envelope["_channelVersion"] = channelVersion;
    envelope["_etag"] = response.Headers.ETag?.ToString();
    string cacheJson = envelope.ToJsonString();
    // The cache is replaced before Voices changes, and with the caller's token rather than the
    // timeout, so a late timeout cannot abandon the write.
    await CatalogCacheFile.ReplaceAsync(Cache, cacheJson, cancellation);
    Voices = index.Voices;
    ReadCacheMetadata(cacheJson);
    hasDownloadedCatalog = true;
    catalogConfirmed = true;
    return;
   }
   catch (Exception error) when (error is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
   {
    // Only the caller's cancellation propagates; a timeout is logged like any other failure, and
    // once the 15 seconds have passed the second attempt is cancelled at once as well.
    if (cancellation.IsCancellationRequested) throw;
    PlaybackLog.WriteException("VoiceCatalogStore.caught", error);
    if (attempt == 0) await Task.Delay(500, cancellation);
   }
  }
  }
  finally { refreshGate.Release(); }
 }

 Uri CatalogUri()
 {
  // For engines piper and kokoro this gives
  // voices/ios/index.json?engines=piper,kokoro&channelVersion=4, with engines in the set's
  // enumeration order.
  return WithChannelVersion("voices/ios/index.json?engines=" + string.Join(",", engines));
 }

 Uri WithChannelVersion(string path)
 {
  // Appends with '&' when a query already exists, otherwise with '?'.
  return new(Server, path + (path.Contains('?') ? "&" : "?") + "channelVersion=" + channelVersion.ToString(CultureInfo.InvariantCulture));
 }

 /// <summary>
 /// installGate is held for the whole action, so an install or removal cannot swap or delete the
 /// directory while the caller uses it.
 /// </summary>
 internal async Task WithInstalledVoiceAsync(string id, Func<DownloadVoice, VoiceAssets, Task> action, CancellationToken cancellation)
 {
  await installGate.WaitAsync(cancellation);
  try
  {
   DownloadVoice voice = InstalledVoice(id) ?? throw new FileNotFoundException(UiText.VoiceFilesMissing);
   VoiceAssets assets = Assets(id) ?? throw new FileNotFoundException(UiText.VoiceFilesMissing);
   await action(voice, assets);
  }
  finally { installGate.Release(); }
 }

 /// <summary>
 /// Returns null unless the manifest is valid and the files found match its engine; pocket assets
 /// are returned with CpuThreads set to 2.
 /// </summary>
 public VoiceAssets? Assets(string id)
 {
  string directory = Path.Combine(Root, id);
  DownloadVoice? voice = ReadInstalledVoice(id)?.Voice;
  VoiceAssets? assets = voice is null ? null : ReadAssets(directory, voice);
  if (assets is null || assets.Engine != voice?.Engine) return null;
  return assets.Engine == "pocket" ? assets with { CpuThreads = 2 } : assets;
 }

 /// <summary>
 /// Pocket voices are checked through runtime.json against the expected voice: speaker 0, a
 /// supported language equal to the voice's base language, and the expected model id. Their model
 /// files come from the shared directory, and only voice.bin is per voice. Any other folder needs
 /// an .onnx file, tokens.txt and espeak-ng-data with phondata somewhere below it. Without
 /// runtime.json the folder counts as piper; with it, it must be kokoro with voices.bin, speaker 0
 /// to 52 and one of the listed languages.
 /// </summary>
 VoiceAssets? ReadAssets(string directory, DownloadVoice? expected = null)
 {
  if (!Directory.Exists(directory)) return null;
  if (expected?.Engine == "pocket")
  {
   try
   {
    string json = File.ReadAllText(Path.Combine(directory, "runtime.json"));
    VoiceRuntime? runtime = JsonSerializer.Deserialize<VoiceRuntime>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    if (runtime is not { Engine: "pocket", SpeakerId: 0 } || !PocketTtsRuntime.SupportsLanguage(runtime.Language) || runtime.Language != expected.Language.Split('-')[0] || expected.Model is not { } model || runtime.ModelId != model.Id)
     return null;
    string shared = SharedDirectory(model);
    string weights = Path.Combine(directory, "voice.bin");
    if (!SharedReady(model) || !File.Exists(weights)) return null;
    return new(Path.Combine(shared, "bundle.json"), Path.Combine(shared, "tokenizer.json"), shared, "pocket", weights, runtime.Language, 0, 1);
   }
   catch (Exception error) when (error is IOException or JsonException) { PlaybackLog.WriteException("VoiceCatalogStore.caught", error); return null; }
  }
  string? onnx = Directory.EnumerateFiles(directory, "*.onnx", SearchOption.AllDirectories).FirstOrDefault();
  string? tokens = Directory.EnumerateFiles(directory, "tokens.txt", SearchOption.AllDirectories).FirstOrDefault();
  string? espeak = Directory.EnumerateDirectories(directory, "espeak-ng-data", SearchOption.AllDirectories).FirstOrDefault();
  if (onnx is null || tokens is null || espeak is null || !File.Exists(Path.Combine(espeak, "phondata"))) return null;
  string runtimePath = Path.Combine(directory, "runtime.json");
  if (!File.Exists(runtimePath)) return new(onnx, tokens, espeak, "piper", "", "", 0, 1);
  try
  {
   string json = File.ReadAllText(runtimePath);
   VoiceRuntime? runtime = JsonSerializer.Deserialize<VoiceRuntime>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
   string voices = Path.Combine(directory, "voices.bin");
   bool valid = runtime?.Engine == "kokoro" && File.Exists(voices)
    && runtime.SpeakerId is >= 0 and <= 52
    && runtime.Language is "it" or "en" or "fr" or "es" or "hi" or "en-us" or "pt-br";
   return !valid ? null : new VoiceAssets(onnx, tokens, espeak,
    "kokoro", voices, runtime!.Language, runtime.SpeakerId, 1);
  }
  catch (JsonException) { return null; }
 }

 string VersionedSharedDirectory(SharedVoiceModel model)
 {
  // For model "m", version 2 and a hash starting 0123456789ABCDEF, this gives
  // .models/m.v2-0123456789abcdef.
  return Path.Combine(Root, ".models", model.Id + ".v" + model.Version.ToString(CultureInfo.InvariantCulture) + "-" + model.Sha256[..Math.Min(16, model.Sha256.Length)].ToLowerInvariant());
 }
 string SharedDirectory(SharedVoiceModel model)
 {
  string path = VersionedSharedDirectory(model);
  string legacy = Path.Combine(Root, ".models", model.Id);
  // The unversioned legacy folder is used only when the versioned one is not ready and the legacy
  // one is.
  return !ModelReady(path, model) && ModelReady(legacy, model) ? legacy : path;
 }
 bool SharedReady(SharedVoiceModel model) { return ModelReady(SharedDirectory(model), model); }
 /// <summary>
 /// A folder matches when its .package-sha256 marker equals the model hash, ignoring case; a
 /// missing marker counts as no match.
 /// </summary>
 static bool ModelPackageMatches(string directory, SharedVoiceModel model)
 {
  try { return SameHash(File.ReadAllText(Path.Combine(directory, ".package-sha256")), model.Sha256); }
  catch (IOException) { return false; }
 }
 static bool ModelReady(string directory, SharedVoiceModel model) { return ModelPackageMatches(directory, model) && PocketModelFiles.Complete(directory); }

 /// <summary>
 /// The shared model's download size is added only when that model is not already ready on disk.
 /// </summary>
 public long DownloadSize(DownloadVoice voice) => voice.SizeBytes + (voice.Model is { } model && !SharedReady(model) ? PocketNativeAssets.DownloadSize(model) : 0);
 /// <summary>
 /// Checks only that the folder exists, not that it holds a valid installation.
 /// </summary>
 public bool HasFiles(string id) => Directory.Exists(Path.Combine(Root, id));

 public async Task RemoveAsync(string id)
 {
  await installGate.WaitAsync();
  try
  {
   // The model reference is read before deletion because the manifest is removed with the folder.
   SharedVoiceModel? model = ReadInstalledVoice(id)?.Voice.Model;
   string directory = Path.Combine(Root, id);
   if (Directory.Exists(directory)) Directory.Delete(directory, true);
   RemoveUnreferencedModel(model);
   InstallationChanged?.Invoke();
  }
  finally { installGate.Release(); }
 }

 public Task InstallAsync(string id, IProgress<(string Phase, double Fraction)> progress, CancellationToken cancellation)
  => InstallCoreAsync(id, progress, cancellation, true);

 /// <summary>
 /// Public installs pass refresh true. The automatic updater passes false because it has just
 /// refreshed, so it only checks that an update is still available.
 /// </summary>
 async Task InstallCoreAsync(string id, IProgress<(string Phase, double Fraction)> progress, CancellationToken cancellation, bool refresh)
 {
  await installGate.WaitAsync(cancellation);
  string staging = Path.Combine(Root, ".install-" + Guid.NewGuid());
  bool completed = false;
  try
  {
  if (refresh) await RefreshAsync(cancellation);
  else if (!UpdateAvailable(id)) return;
  DownloadVoice voice = Voices.SingleOrDefault(v => v.Id == id) ?? throw new InvalidDataException(UiText.VoiceUnavailable);
  // Reached with an installed voice only when an update exists; otherwise nothing is downloaded.
  if (InstalledVoice(id) is not null && !UpdateAvailable(id)) return;
  Directory.CreateDirectory(staging);
  if (voice.Model is { } model && !SharedReady(model))
  {
   string modelStage = Path.Combine(staging, "model");
   Directory.CreateDirectory(modelStage);
   // Progress is split by size. With a 300-byte model and a 100-byte voice, the model at half
   // reports 0.375 and the voice at half reports (300 + 50) / 400 = 0.875.
   long nativeSize = PocketNativeAssets.DownloadSize(model), total = nativeSize + voice.SizeBytes;
   string modelFiles = Path.Combine(modelStage, "files");
   JsonElement descriptor = PocketNativeAssets.Descriptor(model);
   // When no descriptor is known, the model package is downloaded without progress and the
   // descriptor is derived from its contents.
   if (descriptor.ValueKind == JsonValueKind.Undefined)
   {
    await DownloadPackageAsync(model.Path, model.SizeBytes, model.Sha256, modelStage, new ForwardProgress(_ => { }), cancellation);
    descriptor = await PocketNativeAssets.FromPackageAsync(model, modelFiles, cancellation);
   }
   await PocketNativeAssets.InstallAsync(descriptor, modelFiles, Path.Combine(Root, ".models"), http, new ForwardProgress(p => progress.Report((p.Phase, p.Fraction * nativeSize / total))), cancellation, channelVersion);
   // The marker is written last, just before the move, so a folder is never ready unless its files
   // were fully installed.
   await File.WriteAllTextAsync(Path.Combine(modelFiles, ".package-sha256"), model.Sha256, cancellation);
   string destination = VersionedSharedDirectory(model);
   Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
   string weightsPrevious = Path.Combine(modelStage, "previous");
   // An existing versioned folder is moved into staging and put back if the move of the new files
   // fails.
   if (Directory.Exists(destination)) Directory.Move(destination, weightsPrevious);
   try
   {
    Directory.Move(modelFiles, destination);
   }
   catch (Exception error)
   {
    PlaybackLog.WriteException("VoiceCatalogStore.cleanup.failed", error);
    try { if (Directory.Exists(weightsPrevious)) Directory.Move(weightsPrevious, destination); } catch (Exception rollback) { PlaybackLog.WriteException("voice.model.rollback.failed", rollback); }
    throw;
   }
   await InstallVoicePackageAsync(voice, staging, new ForwardProgress(p => progress.Report((p.Phase, (nativeSize + p.Fraction * voice.SizeBytes) / total))), cancellation);
  }
  else await InstallVoicePackageAsync(voice, staging, progress, cancellation);
  completed = true;
  }
  finally
  {
   try
   {
    // If an unfinished install left an old folder in a previous directory, staging is kept and
    // logged, since it may hold the only copy of the old installation. Otherwise staging is
    // deleted, and installGate is released even when cleanup fails.
    if (!completed && (Directory.Exists(Path.Combine(staging, "previous")) || Directory.Exists(Path.Combine(staging, "model", "previous"))))
     PlaybackLog.Write("voice.install.recovery.preserved", reason: "RecoveryRequired", error: $"path={staging};reason=unfinished-install-with-backup");
    else if (Directory.Exists(staging)) Directory.Delete(staging, true);
   }
   catch (Exception error) when (error is IOException or UnauthorizedAccessException) { PlaybackLog.WriteException("voice.install.cleanup.failed", error); }
   finally { installGate.Release(); }
  }
 }

 async Task InstallVoicePackageAsync(DownloadVoice voice, string staging, IProgress<(string Phase, double Fraction)> progress, CancellationToken cancellation)
 {
  // Read before the swap, since the new manifest replaces the old one.
  SharedVoiceModel? previousModel = ReadInstalledVoice(voice.Id)?.Voice.Model;
  await DownloadPackageAsync(voice.Path, voice.SizeBytes, voice.Sha256, staging, progress, cancellation);
  string unpacked = Path.Combine(staging, "files");
  // The unpacked files must pass the same checks used for installed voices before anything is
  // replaced.
  VoiceAssets? assets = ReadAssets(unpacked, voice);
  if (assets is null || assets.Engine != voice.Engine) throw new InvalidDataException(UiText.VoiceFilesMissing);
  var installed = new InstalledVoiceManifest(voice, channelVersion, false);
  await File.WriteAllTextAsync(Path.Combine(unpacked, InstalledManifestName), JsonSerializer.Serialize(installed), cancellation);

  // Last cancellation point; after it the old folder is moved aside and the new one moved in
  // without interruption.
  cancellation.ThrowIfCancellationRequested();
  string destination = Path.Combine(Root, voice.Id);
  string previous = Path.Combine(staging, "previous");
  if (Directory.Exists(destination)) Directory.Move(destination, previous);
  try
  {
   Directory.Move(unpacked, destination);
  }
  catch (Exception error)
  {
   PlaybackLog.WriteException("VoiceCatalogStore.cleanup.failed", error);
   try { if (Directory.Exists(previous)) Directory.Move(previous, destination); } catch (Exception rollback) { PlaybackLog.WriteException("voice.profile.rollback.failed", rollback); }
   throw;
  }
  progress.Report(("Installata", 1));
  // An old model no longer referenced after the swap is pruned. Pruning the current model can
  // remove a legacy copy that the versioned folder has replaced.
  if (previousModel != voice.Model) RemoveUnreferencedModel(previousModel);
  RemoveUnreferencedModel(voice.Model);
  InstallationChanged?.Invoke();
 }

 async Task DownloadPackageAsync(string path, long sizeBytes, string sha256,
  string staging, IProgress<(string Phase, double Fraction)> progress,
  CancellationToken cancellation)
 {
  string archive = Path.Combine(staging, "voice.zip");
  // Headers are read first so the body streams to disk instead of being buffered whole.
  using var response = await http.GetAsync(WithChannelVersion(path),
   HttpCompletionOption.ResponseHeadersRead, cancellation);
  response.EnsureSuccessStatusCode();
  await using (var input = await response.Content.ReadAsStreamAsync(cancellation))
  await using (var output = File.Create(archive))
  {
   var buffer = new byte[81920];
   long total = 0, lastReport = Environment.TickCount64;
   int read;
   while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
   {
    total += read;
    // The download stops as soon as it exceeds the declared size; for 1,000 declared bytes, a
    // chunk bringing the total to 1,081 throws before it is written.
    if (total > sizeBytes) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
    // Progress is reported at most about every 150 ms.
    if (Environment.TickCount64 - lastReport > 150)
    {
     progress.Report(("Download", (double)total / sizeBytes));
     lastReport = Environment.TickCount64;
    }
   }
   if (total != sizeBytes) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
  }
  progress.Report(("Verifica", 1));
  await using (var input = File.OpenRead(archive))
  {
   string actual = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation));
   if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
  }
  progress.Report(("Estrazione", 1));
  string unpacked = Path.Combine(staging, "files");
  await Task.Run(() =>
  {
   using var zip = ZipFile.OpenRead(archive);
   // Archives with more than 30,000 entries or over 2,000,000,000 uncompressed bytes in total are
   // rejected before extraction.
   if (zip.Entries.Count > 30_000 || zip.Entries.Sum(e => e.Length) > 2_000_000_000) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
   foreach (var entry in zip.Entries)
   {
    cancellation.ThrowIfCancellationRequested();
    EpubImport.SafePath(entry.FullName);
    // The upper 16 bits of the external attributes hold the Unix mode; file type 0xA000 marks a
    // symbolic link, which is rejected.
    if (((uint)entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException(UiText.VoiceArchiveInvalid);
    string output = Path.Combine(unpacked, entry.FullName);
    if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(output);
    else
    {
     Directory.CreateDirectory(Path.GetDirectoryName(output)!);
     // ExtractToFile does not overwrite, so a repeated entry name throws.
     entry.ExtractToFile(output);
    }
   }
  }, cancellation);
 }

 /// <summary>
 /// Cancels only the startup update; installs started by callers use their own tokens.
 /// </summary>
 internal void CancelAutomaticUpdates() => automaticUpdatesCancellation.Cancel();

 /// <summary>
 /// Memoised, so later calls return the first run's task instead of starting another one.
 /// </summary>
 internal Task UpdateOnStartupAsync() => startupUpdate ??= UpdateInstalledVoicesAsync();

 async Task UpdateInstalledVoicesAsync()
 {
  var cancellation = automaticUpdatesCancellation.Token;
  try
  {
   // Yields first, so the caller gets the task back before any work starts.
   await Task.Yield();
   await RefreshAsync(cancellation);
   if (!catalogConfirmed) return;
   ForwardProgress progress = new(_ => { });
   // Ids are copied before the loop, which runs each install with refresh false so Voices is not
   // replaced meanwhile. The first listed failure ends the whole loop and is logged.
   foreach (string id in Voices.Where(v => UpdateAvailable(v.Id)).Select(v => v.Id).ToArray())
   {
    cancellation.ThrowIfCancellationRequested();
    await InstallCoreAsync(id, progress, cancellation, refresh: false);
   }
  }
  catch (OperationCanceledException) { }
  catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or JsonException)
  {
   PlaybackLog.WriteException("VoiceCatalogStore.Installed.caught", error);
   PlaybackLog.WriteDeferred("voice.update.automatic.failed", error: error.GetType().Name);
  }
 }

 public DownloadVoice? InstalledVoice(string id)
 {
  DownloadVoice? installed = ReadInstalledVoice(id)?.Voice;
  // A voice counts as installed only when its manifest is valid and the files on disk resolve to
  // the same engine.
  return installed is not null && ReadAssets(Path.Combine(Root, id), installed)?.Engine == installed.Engine ? installed : null;
 }
 /// <summary>
 /// False when the voice is missing from the catalog or not installed, or the catalog version is
 /// older. A pocket voice whose shared model is not ready needs repair, so the answer is true. When
 /// the version is the same and the hash matches or is empty, as in legacy manifests, only a model
 /// change counts: a new id, a higher version, or an equal version with a different hash. Any other
 /// case is true, so installed v2 with hash X against catalog v2 with hash Y needs an update.
 /// </summary>
 public bool UpdateAvailable(string id)
 {
  DownloadVoice? available = Voices.FirstOrDefault(v => v.Id == id);
  DownloadVoice? installed = ReadInstalledVoice(id)?.Voice;
  if (available is null || installed is null || available.Version < installed.Version) return false;
  if (installed.Engine == "pocket" && installed.Model is { } installedPocket && !SharedReady(installedPocket)) return true;
  if (available.Version <= installed.Version && (installed.Sha256.Length == 0 || SameHash(available.Sha256, installed.Sha256)))
   return available.Model is { } newerModel && (installed.Model is not { } previous || newerModel.Id != previous.Id || newerModel.Version > previous.Version || newerModel.Version == previous.Version && !SameHash(newerModel.Sha256, previous.Sha256));
  return true;
 }
 static bool SameHash(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Guards every Path.Combine on an id, so names with separators or dots never reach the file
 /// system.
 /// </summary>
 static bool ValidLocalId(string id) => id.Length > 0 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

 /// <summary>
 /// Without a manifest the folder is checked as a legacy installation. A manifest must name this
 /// id, a channel no higher than the current one, a known engine, and a hash of 64 hex digits or
 /// empty; any model needs a valid id, a version of at least 1 and a 64-digit hash.
 /// </summary>
 InstalledVoiceManifest? ReadInstalledVoice(string id)
 {
  if (!ValidLocalId(id)) return null;
  string directory = Path.Combine(Root, id);
  if (!Directory.Exists(directory)) return null;
  string manifest = Path.Combine(directory, InstalledManifestName);
  try
  {
   if (!File.Exists(manifest)) return LegacyInstallation(id, directory);
   InstalledVoiceManifest? installed = JsonSerializer.Deserialize<InstalledVoiceManifest>(File.ReadAllText(manifest));
   DownloadVoice? voice = installed?.Voice;
   return voice is { Version: >= 1 } && voice.Id == id && voice.ChannelVersion <= channelVersion && engines.Contains(voice.Engine)
    && voice.Language is not null && voice.Sha256 is not null
    && (voice.Sha256.Length == 0 || voice.Sha256.Length == 64 && voice.Sha256.All(Uri.IsHexDigit))
    && (voice.Model is null || voice.Model.Version >= 1 && ValidLocalId(voice.Model.Id) && voice.Model.Sha256?.Length == 64 && voice.Model.Sha256.All(Uri.IsHexDigit))
    ? installed : null;
  }
  catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { PlaybackLog.WriteException("VoiceCatalogStore.Installed.caught", error); return null; }
 }

 /// <summary>
 /// The engine comes from runtime.json, then the catalog entry, then defaults to piper.
 /// </summary>
 InstalledVoiceManifest? LegacyInstallation(string id, string directory)
 {
  DownloadVoice? voice = Voices.FirstOrDefault(v => v.Id == id);
  string runtimePath = Path.Combine(directory, "runtime.json");
  VoiceRuntime? runtime = File.Exists(runtimePath) ? JsonSerializer.Deserialize<VoiceRuntime>(File.ReadAllText(runtimePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null;
  string engine = runtime?.Engine ?? voice?.Engine ?? "piper";
  if (!engines.Contains(engine)) return null;
  SharedVoiceModel? model = null;
  if (engine == "pocket")
  {
   if (runtime is null || !ValidLocalId(runtime.ModelId)) return null;
   string sharedRoot = Path.Combine(Root, ".models");
   // Searches the unversioned folder and any version 1 folders for the model. The first one with a
   // 64-digit hex marker plus bundle.json and tokenizer.json supplies the model hash; a marker
   // with trailing whitespace fails that check.
   string?[] legacyCandidates = [Path.Combine(sharedRoot, runtime.ModelId), .. Directory.Exists(sharedRoot) ? Directory.EnumerateDirectories(sharedRoot, runtime.ModelId + ".v1-*") : []];
   foreach (string candidate in legacyCandidates)
   {
    string proof = Path.Combine(candidate, ".package-sha256");
    if (!File.Exists(proof)) continue;
    string hash = File.ReadAllText(proof);
    if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) continue;
    model = new(runtime.ModelId, voice?.Model?.Path ?? "", voice?.Model?.SizeBytes ?? 0, hash, 1);
    if (File.Exists(Path.Combine(candidate, "bundle.json")) && File.Exists(Path.Combine(candidate, "tokenizer.json"))) break;
    model = null;
   }
   if (model is null) return null;
  }
  // Legacy installs are recorded as version 1 with an empty hash, which makes UpdateAvailable
  // compare models only when versions match.
  DownloadVoice installed = (voice ?? new(id, id, runtime?.Language ?? "", "", "", 0, "", engine, null, 1, 1)) with
  { Engine = engine, Version = 1, ChannelVersion = voice?.ChannelVersion ?? 1, Sha256 = "", Model = model };
  // A pocket folder with voice.bin is accepted without running ReadAssets; any other folder must
  // pass it.
  if (engine != "pocket" || !File.Exists(Path.Combine(directory, "voice.bin")))
   if (ReadAssets(directory, installed)?.Engine != engine) return null;
  return new(installed, default, true);
 }

 /// <summary>
 /// Only folders of voices in the current catalog are captured. The manifest is written to a
 /// temporary file and moved over the target, and the temporary file is removed if that fails.
 /// </summary>
 async Task CaptureLegacyInstallationsAsync(CancellationToken cancellation)
 {
  foreach (DownloadVoice voice in Voices)
  {
   cancellation.ThrowIfCancellationRequested();
   string directory = Path.Combine(Root, voice.Id);
   string manifest = Path.Combine(directory, InstalledManifestName);
   if (!Directory.Exists(directory) || File.Exists(manifest)) continue;
   InstalledVoiceManifest? installed = ReadInstalledVoice(voice.Id);
   if (installed is null) continue;
   string temporary = manifest + ".tmp";
   try
   {
    await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(installed), cancellation);
    File.Move(temporary, manifest, true);
   }
   finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }
 }

 /// <summary>
 /// Scans every profile folder whose name does not start with '.', which skips .models and staging
 /// folders. A folder without a manifest, or with an invalid model reference, stops the method
 /// before anything is deleted. The versioned folder is kept while any manifest uses the same id,
 /// hash and version. The legacy folder is kept while any manifest with the same id and hash has no
 /// ready versioned folder. Only folders whose marker matches this model are deleted.
 /// </summary>
 void RemoveUnreferencedModel(SharedVoiceModel? model)
 {
  if (model is null) return;
  try
  {
   bool versionStillInstalled = false, exactStillInstalled = false;
   foreach (string profileDirectory in Directory.EnumerateDirectories(Root))
   {
    if (Path.GetFileName(profileDirectory).StartsWith('.')) continue;
    string manifest = Path.Combine(profileDirectory, InstalledManifestName);
    if (!File.Exists(manifest)) return;
    DownloadVoice? installed = JsonSerializer.Deserialize<InstalledVoiceManifest>(File.ReadAllText(manifest))?.Voice;
    if (installed is null) return;
    if (installed.Model is { } other)
    {
     if (!ValidLocalId(other.Id) || other.Version < 1 || other.Sha256?.Length != 64 || !other.Sha256.All(Uri.IsHexDigit))
      return;
     if (other.Id == model.Id && SameHash(other.Sha256, model.Sha256))
     {
      if (other.Version == model.Version) versionStillInstalled = true;
      if (!ModelReady(VersionedSharedDirectory(other), other)) exactStillInstalled = true;
     }
    }
   }
   string versioned = VersionedSharedDirectory(model);
   string legacy = Path.Combine(Root, ".models", model.Id);
   if (!versionStillInstalled && ModelPackageMatches(versioned, model)) Directory.Delete(versioned, true);
   if (!exactStillInstalled && ModelPackageMatches(legacy, model)) Directory.Delete(legacy, true);
   PocketNativeAssets.PruneWeights(Path.Combine(Root, ".models"));
  }
  catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { PlaybackLog.WriteException("VoiceCatalogStore.Installed.caught", error); }
 }
 /// <summary>
 /// Calls the delegate directly on the reporting thread rather than posting to a synchronization
 /// context as Progress&lt;T&gt; does.
 /// </summary>
 sealed class ForwardProgress(Action<(string Phase, double Fraction)> report) : IProgress<(string Phase, double Fraction)> { public void Report((string Phase, double Fraction) value) => report(value); }
}
