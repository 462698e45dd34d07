/*
 * Keeps the reader's library: a catalog of books and their parsed contents, stored either under a
 * local Books folder plus the packaged catalog, or in a cloud library when LibraryCloudService is
 * enabled. One single-slot semaphore serializes full loads, imports, removals, on-open upgrades
 * and the two storage switches. Before long awaits the code snapshots
 * LibraryCloudService.Generation, Enabled and Identity, and compares them afterwards so that
 * results from a switched or replaced cloud are dropped or raised as errors. Cloud loads save a
 * per-identity catalog cache, which LoadForPresentationAsync shows at once before a background
 * refresh raises CacheUpdated. EnableCloudAsync publishes local imports before marking the cloud
 * enabled, and DisableCloudAsync stages a verified full copy before swapping it in as the local
 * folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Leggio.Documents;
using Microsoft.Maui.Storage;
namespace LanriRix.Maui;

public sealed partial class LibraryStore {
    /// <summary>
    /// Raised by the background refresh after a LoadAsync pass succeeds while the cloud generation
    /// is unchanged; it runs on a thread-pool thread inside Task.Run, not on the caller's thread.
    /// </summary>
    public event Action? CacheUpdated;
    /// <summary>
    /// One cache file per cloud identity, its name passed through CloudLibrary.SafeId, so each
    /// identity keeps its own cached list under CloudCatalog.
    /// </summary>
    private static string CatalogCache(string identity) => Path.Combine(FileSystem.AppDataDirectory, "CloudCatalog", CloudLibrary.SafeId(identity) + ".json");

    /// <summary>
    /// Returns something to show without waiting for the cloud. With the cloud off this is a plain
    /// LoadAsync. With it on, it returns the cached cloud entries plus the bundled books, then
    /// optionally starts a refresh that reports through CacheUpdated.
    /// </summary>
    public async Task<List<CatalogBook>> LoadForPresentationAsync(bool refreshCloud = true) {
        if (!LibraryCloudService.Enabled)
            return await LoadAsync();
        // Snapshot taken before the file read, so the check after the await can tell whether the
        // cache still belongs to the live cloud state.
        var identity = LibraryCloudService.Identity;
        var generation = LibraryCloudService.Generation;
        var cached = new List<CatalogBook>();
        // An empty identity skips the cache entirely. IO, access or JSON failures are logged and
        // leave the list empty instead of failing the whole presentation.
        if (identity.Length > 0 && LibraryCloudService.CanPresentCachedCatalog) try {
            var cache = CatalogCache(identity);
            if (File.Exists(cache)) {
                var json = await File.ReadAllTextAsync(cache);
                cached = JsonSerializer.Deserialize<List<CatalogBook>>(json, JsonOptions) ?? [];
            }
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
            PlaybackLog.WriteException("LibraryStore.catalog-cache.read", error);
        }
        // If the cloud was switched off, its generation moved, or the identity changed during the
        // read, the cached entries may belong to another state. An empty list is returned, and no
        // refresh is started in that case.
        if (!LibraryCloudService.Enabled || generation != LibraryCloudService.Generation || identity != LibraryCloudService.Identity) return [];
        // Checked again because the permission may have been withdrawn while the cache file was
        // being read.
        if (!LibraryCloudService.CanPresentCachedCatalog) cached.Clear();
        // Keeps only entries carrying the "icloud" marker that LoadAsync gives to cloud
        // descriptors. The cache is written with only those entries anyway (see the write in
        // LoadAsync).
        cached.RemoveAll(b => b.JsonResource != "icloud");
        // Bundled books are appended after the cloud entries, the same order LoadAsync returns, so
        // the list keeps its shape when the refresh result replaces it.
        cached.AddRange((await LoadLocalAsync()).Where(b => IsBundledBook(b.Id)));
        if (refreshCloud) RefreshInBackground();
        return cached;
    }

    /// <summary>
    /// Guards both refresh and refreshRequested; the worker locks it again before deciding whether
    /// to loop or exit.
    /// </summary>
    readonly object refreshGate = new();
    /// <summary>
    /// The running refresh loop, or null once it has exited.
    /// </summary>
    Task? refresh;
    /// <summary>
    /// Set when a refresh is asked for while one is running. However many calls arrive, they
    /// collapse into one more pass.
    /// </summary>
    bool refreshRequested;
    /// <summary>
    /// Runs at most one refresh loop at a time and starts none during a storage transition. Each
    /// pass calls LoadAsync, which also rewrites the catalog cache, and then notifies listeners.
    /// </summary>
    void RefreshInBackground() {
        lock (refreshGate) {
            if (LibraryCloudService.Transitioning) return;
            // Example: three calls during a running pass set the flag once, so exactly one extra
            // LoadAsync pass follows.
            if (refresh is { IsCompleted: false }) {
                refreshRequested = true;
                return;
            }
            refresh = Task.Run(async () => {
                while (true) {
                    // Captured for each pass, so the event is suppressed when a storage switch
                    // happens during that pass's LoadAsync.
                    var generation = LibraryCloudService.Generation;
                    try {
                        await LoadAsync();
                        if (LibraryCloudService.Enabled && generation == LibraryCloudService.Generation) CacheUpdated?.Invoke();
                    } catch (Exception error) {
                        PlaybackLog.WriteException("LibraryStore.background-refresh", error);
                    }
                    lock (refreshGate) {
                        // A pending request is discarded if the cloud was turned off or a
                        // transition began. Clearing refresh under the lock lets the next call
                        // start a fresh task.
                        if (!refreshRequested || !LibraryCloudService.Enabled || LibraryCloudService.Transitioning) {
                            refreshRequested = false;
                            refresh = null;
                            break;
                        }
                        refreshRequested = false;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Single-slot semaphore held by LoadAsync, ImportAsync, RemoveAsync, the on-open upgrade and
    /// date stamping, and both storage switches. SemaphoreSlim is not reentrant, so a holder must
    /// call only helpers that do not wait on it, such as LoadLocalAsync and ReadContentAsync.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Shared instance. The gate and the refresh state are per instance, so serialization only
    /// holds among callers that use this one.
    /// </summary>
    public static LibraryStore Current { get; } = new();
    /// <summary>
    /// Case-insensitive reading. Book JSON files are written with default serializer options and
    /// read back with these.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The fixed set of three ids treated as shipped with the app. Every cloud publish path,
    /// local-copy removal and on-open upgrade in this class skips them.
    /// </summary>
    public static bool IsBundledBook(string id) => id is "la-stanza-delle-voci-it" or "little-reading-room-en" or "local-sigle-accenti-v2";

    /// <summary>
    /// Deletes any cloud metadata entries named after a bundled id. Each descriptor is validated
    /// first, and a malformed one throws InvalidDataException, which stops the cleanup and its
    /// caller.
    /// </summary>
    static async Task RemoveLegacyCloudDemosAsync(CloudLibrary cloud, CancellationToken ct) {
        var paths = await cloud.AllFilesAsync(ct);
        // Example: "Library/Metadata/little-reading-room-en.json" matches, because both ordinal
        // affix checks pass and its file name is a bundled id.
        foreach (var path in paths.Where(p => p.StartsWith("Library/Metadata/", StringComparison.Ordinal) && p.EndsWith(".json", StringComparison.Ordinal) && IsBundledBook(Path.GetFileNameWithoutExtension(p)))) {
            var descriptor = JsonSerializer.Deserialize<CloudBook>(await cloud.ReadSupportAsync(path, ct), JsonOptions) ?? throw new InvalidDataException(UiText.InvalidBookData);
            // The descriptor's id must equal the file name, and EpubHash must be 64 hex digits,
            // the length of a hex SHA-256 digest.
            if (descriptor.Id != Path.GetFileNameWithoutExtension(path) || descriptor.EpubHash.Length != 64 || !descriptor.EpubHash.All(Uri.IsHexDigit)) throw new InvalidDataException(UiText.InvalidBookData);
            _ = CloudLibrary.SafeId(descriptor.SyncBookId);
            await cloud.DeleteBookAsync(descriptor, ct);
        }
    }

    /// <summary>
    /// Local imports live here as an id.json projection plus an original document.
    /// DisableCloudAsync swaps the whole folder out and moves the old one to a "-previous-"
    /// sibling.
    /// </summary>
    string Root => Path.Combine(FileSystem.AppDataDirectory, "Books");
    /// <summary>
    /// The original's name is SafeId(id) plus whatever DocumentFormats.Extension returns for
    /// "document" + extension; for ".pdf" the argument is "document.pdf".
    /// </summary>
    string OriginalFile(string id, string extension) => Path.Combine(Root, CloudLibrary.SafeId(id) + DocumentFormats.Extension("document" + extension));
    string OriginalFile(BookContent book) => OriginalFile(book.Id, book.DocumentExtension);

    /// <summary>
    /// Deletes the original under every supported extension, because the stored extension is not
    /// looked up here. File.Delete tolerates absent files, so extensions that were never used are
    /// harmless.
    /// </summary>
    void RemoveLocalImportedCopy(string id) {
        if (IsBundledBook(id)) return;
        _ = CloudLibrary.SafeId(id);
        foreach (var extension in SupportedDocumentTypes.Extensions) File.Delete(OriginalFile(id, extension));
        File.Delete(Path.Combine(Root, id + ".json"));
    }

    /// <summary>
    /// After the cloud is enabled, deletes a local imported copy only when the cloud provably holds
    /// the same book. Its id must be listed, its local original must hash to the descriptor's
    /// EpubHash, and both cloud reads must succeed. Any other outcome keeps the copy.
    /// </summary>
    async Task ReconcileLocalImportedCopiesAsync(CloudLibrary cloud, CancellationToken ct) {
        if (!Directory.Exists(Root)) return;
        var current = (await cloud.ListAsync(ct)).ToDictionary(book => book.Id, StringComparer.Ordinal);
        // ToArray snapshots the listing, because matching files are deleted during the loop.
        foreach (var file in Directory.EnumerateFiles(Root, "*.json").ToArray()) {
            ct.ThrowIfCancellationRequested();
            var id = Path.GetFileNameWithoutExtension(file);
            if (IsBundledBook(id) || !current.TryGetValue(id, out var descriptor)) continue;
            var original = OriginalFile(id, descriptor.DocumentExtension);
            if (!File.Exists(original)) continue;
            string localHash;
            // Lowercase hex SHA-256 of the local original, the same form ImportAsync builds ids
            // from and the form compared against EpubHash.
            await using (var stream = File.OpenRead(original)) localHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
            if (localHash != descriptor.EpubHash) continue;
            try {
                // Both results are discarded. The reads only prove that the cloud can return the
                // original and the projection before the local copy goes.
                _ = await cloud.ReadOriginalAsync(descriptor, ct);
                _ = await cloud.ReadProjectionAsync(descriptor, ct);
                // If the cloud has no import date, it takes the local JSON's date, or else the
                // file's write time. A default date is not migrated.
                if (descriptor.ImportedAtUtc is null) {
                    var content = JsonSerializer.Deserialize<BookContent>(await File.ReadAllTextAsync(file, ct), JsonOptions);
                    // A JSON file whose id differs from its file name is skipped, so nothing is
                    // migrated and the copy is kept.
                    if (content?.Id != id) continue;
                    var date = content.ImportedAtUtc ?? File.GetLastWriteTimeUtc(file);
                    if (date != default) {
                        await cloud.MigrateImportDateAsync(id, localHash, date, ct);
                        PlaybackLog.Write("cloud.library.import-date.migrated", detail: $"bookId={id}");
                    }
                }
            } catch (Exception error) when (error is IOException or InvalidDataException or JsonException) {
                PlaybackLog.WriteException("LibraryStore.caught", error);
                PlaybackLog.Write("cloud.library.local-retained", detail: $"bookId={id}", error: error.GetType().Name);
                continue;
            }
            // Reached only when the hash matched and both cloud reads and any date migration
            // succeeded.
            RemoveLocalImportedCopy(id);
        }
    }

    /// <summary>
    /// Deletes the library folders a switch to local storage moved aside, once the cloud is proven
    /// to hold every imported book in them: each original must hash to its cloud descriptor's hash.
    /// A folder with any book the cloud lacks stays.
    /// </summary>
    async Task RemoveVerifiedPreviousCopiesAsync(CloudLibrary cloud, CancellationToken ct) {
        var parent = Path.GetDirectoryName(Root)!;
        if (!Directory.Exists(parent)) return;
        var current = (await cloud.ListAsync(ct)).ToDictionary(book => book.Id, StringComparer.Ordinal);
        // Matches sibling folders named "Books-previous-*", the form DisableCloudAsync gives the
        // folder it moves aside.
        foreach (var folder in Directory.EnumerateDirectories(parent, Path.GetFileName(Root) + "-previous-*").ToArray()) {
            var verified = true;
            foreach (var file in Directory.EnumerateFiles(folder, "*.json")) {
                ct.ThrowIfCancellationRequested();
                var id = Path.GetFileNameWithoutExtension(file);
                if (IsBundledBook(id)) continue;
                var original = current.TryGetValue(id, out var descriptor)
                    ? Path.Combine(folder, CloudLibrary.SafeId(id) + DocumentFormats.Extension("document" + descriptor.DocumentExtension)) : null;
                // An id missing from the cloud list yields a null path, which fails verification
                // for the whole folder, like a missing original.
                if (original is null || !File.Exists(original)) { verified = false; break; }
                await using var stream = File.OpenRead(original);
                if (Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant() != descriptor!.EpubHash) { verified = false; break; }
            }
            // Recursive delete. A folder holding no JSON files, or only bundled ones, passes
            // verification and is removed.
            if (verified) Directory.Delete(folder, true);
            else PlaybackLog.Write("cloud.library.previous-copy.retained", detail: $"folder={Path.GetFileName(folder)}");
        }
    }

    /// <summary>
    /// Example: EpubHash "ab…" with ProjectionHash "cd…" gives "ab…-cd….json"; without a projection
    /// it is "ab….json". A republished projection therefore lands in a new cache file.
    /// </summary>
    static string CacheName(CloudBook book) => book.EpubHash + (book.ProjectionHash is null ? "" : "-" + book.ProjectionHash) + ".json";

    /// <summary>
    /// The authoritative load, done under the gate. On the cloud path it opens the cloud, removes
    /// legacy demo entries, and reconciles or cleans local copies, with IO and access errors
    /// deferred. It then lists descriptors, gathers positions and annotations, appends bundled
    /// books, and refreshes the catalog cache. Any failure is logged, marked on diagnostics and
    /// rethrown, and the gate is always released.
    /// </summary>
    public async Task<List<CatalogBook>> LoadAsync() {
        using var diagnostics = new LibraryLoadDiagnostics("store");
        await diagnostics.MeasureAsync("gate.wait", () => gate.WaitAsync());
        try {
            if (LibraryCloudService.Enabled) {
                var generation = LibraryCloudService.Generation;
                var cloud = await diagnostics.MeasureAsync("cloud.open", () => LibraryCloudService.GetAsync());
                // Not inside the deferral try, so a malformed legacy descriptor fails the whole
                // load.
                await diagnostics.MeasureAsync("cloud.legacy-demo-cleanup", () => RemoveLegacyCloudDemosAsync(cloud, CancellationToken.None));
                try {
                    await diagnostics.MeasureAsync("cloud.local-copy-reconciliation", () => ReconcileLocalImportedCopiesAsync(cloud, CancellationToken.None));
                    await diagnostics.MeasureAsync("cloud.previous-copy-cleanup", () => RemoveVerifiedPreviousCopiesAsync(cloud, CancellationToken.None));
                } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                    PlaybackLog.WriteException("LibraryStore.caught", error);
                    PlaybackLog.Write("cloud.library.cleanup-deferred", error: error.GetType().Name);
                }
                var descriptors = await diagnostics.MeasureAsync("cloud.metadata", () => cloud.ListAsync());
                IReadOnlyList<ReadingPositionSyncRecord> positions = [];
                // One 30-second budget covers both positions and annotations, so the annotation
                // retry gets whatever time the position download leaves.
                using (var positionDownload = new CancellationTokenSource(TimeSpan.FromSeconds(30))) {
                    try {
                        positions = await diagnostics.MeasureAsync("cloud.positions", () => cloud.DownloadPositionsAsync(descriptors, positionDownload.Token));
                    } catch (OperationCanceledException) when (positionDownload.IsCancellationRequested) {
                        PlaybackLog.Write("library.position.summary.timeout");
                    }
                    try {
                        await diagnostics.MeasureAsync("cloud.annotations", () => BookAnnotationStore.RetryLibraryAsync(descriptors, positionDownload.Token));
                    } catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or OperationCanceledException) {
                        PlaybackLog.WriteException("LibraryStore.caught", error);
                        PlaybackLog.Write("library.annotations.retry.deferred", error: error.GetType().Name);
                    }
                    // Each descriptor becomes an entry marked "icloud", and its progress is built
                    // only from position records whose SyncBookId matches that descriptor's.
                    var entries = descriptors.Select(b => new CatalogBook(b.Id, b.Title, b.Author, b.Language, "icloud", LibraryReadingProgress.FromPosition(positions.Where(p => p.SyncBookId == b.SyncBookId))) { ImportedAtUtc = b.ImportedAtUtc }).ToList();
                    var local = await diagnostics.MeasureAsync("local.catalog", LoadLocalAsync);
                    entries.AddRange(local.Where(b => IsBundledBook(b.Id)));
                    // The cache is written only if nothing changed since the start and the opened
                    // cloud's identity is still current, so a result from a replaced or disabled
                    // cloud is not saved.
                    if (LibraryCloudService.Enabled && generation == LibraryCloudService.Generation && cloud.Identity == LibraryCloudService.Identity) try {
                        var cache = CatalogCache(cloud.Identity);
                        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                        // Only cloud entries are cached; bundled books are added again when the
                        // cache is read.
                        var visible = entries.Where(b => b.JsonResource == "icloud");
                        // Writing to ".tmp" and then moving with overwrite means a reader sees the
                        // old file or the new one, never a half-written one.
                        await File.WriteAllTextAsync(cache + ".tmp", JsonSerializer.Serialize(visible, JsonOptions));
                        File.Move(cache + ".tmp", cache, true);
                    } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                        PlaybackLog.WriteException("LibraryStore.catalog-cache.write", error);
                    }
                    diagnostics.Complete(entries.Count);
                    return entries;
                }
            }
            var books = await diagnostics.MeasureAsync("local.catalog", LoadLocalAsync);
            diagnostics.Complete(books.Count);
            return books;
        } catch (Exception error) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            diagnostics.Fail(error);
            throw;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Builds the local catalog without taking the gate. It holds imported books from Root, newest
    /// first, with an import replacing a packaged entry that has the same id, then the packaged
    /// entries, then the packaged test book if present. Books hidden through preferences are left
    /// out. Imported JSON files that lack an import date are stamped on the way.
    /// </summary>
    private async Task<List<CatalogBook>> LoadLocalAsync() {
        {
            // Il catalogo pacchettizzato resta la base comune; la sincronizzazione
            // aggiunge libri specifici dell’account senza perdere gli esempi in lingua.
            await using var stream = await FileSystem.OpenAppPackageFileAsync("Books/catalog.json");
            // A packaged catalog that deserializes to null is treated as corrupt data.
            var catalog = await JsonSerializer.DeserializeAsync<BookCatalog>(stream, JsonOptions) ?? throw new InvalidDataException();
            // A "hidden.<id>" preference, set by RemoveAsync or DisableCloudAsync, keeps a
            // packaged book off the list.
            var bundled = catalog.Books.Where(
                b => !Preferences.Get("hidden." + b.Id, false)).ToList();
            // Created so that enumeration does not fail when nothing has been imported yet.
            Directory.CreateDirectory(Root);
            var imported = new List<CatalogBook>();
            foreach (var file in ImportedBookOrdering.NewestFirst(
                Directory.EnumerateFiles(Root, "*.json"), File.GetLastWriteTimeUtc)) {
                var text = await File.ReadAllTextAsync(file);
                var book = JsonSerializer.Deserialize<BookContent>(text, JsonOptions);
                if (book is null) continue;
                // The date is taken before the rewrite, which itself updates the file's write
                // time. The temporary file and move keep the JSON whole if the write fails.
                if (book.ImportedAtUtc is null) {
                    book = book with { ImportedAtUtc = File.GetLastWriteTimeUtc(file) };
                    var temporary = file + ".tmp-" + Guid.NewGuid().ToString("N");
                    await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(book));
                    File.Move(temporary, file, true);
                }
                // For local imports JsonResource is the JSON file path, unlike the "icloud" marker
                // on cloud entries.
                imported.Add(new(book.Id, book.Title, book.Author, book.Language, file, "") {
                    ImportedAtUtc = book.ImportedAtUtc });
            }
            // Ordered again by the stored import date with the id as a second key, now that every
            // entry has a date.
            imported = ImportedBookOrdering
                .NewestFirst(imported, b => b.ImportedAtUtc, b => b.Id).ToList();
            imported.AddRange(bundled.Where(b => !imported.Any(i => i.Id == b.Id)));
            {
                // The test book is added only when the test catalog, its entry and its text file
                // are all packaged and the entry is not hidden; it always comes last.
                if (await FileSystem.AppPackageFileExistsAsync("Books/local-test-books.json")) {
                    await using var localStream = await FileSystem.OpenAppPackageFileAsync("Books/local-test-books.json");
                    var localCatalog = await JsonSerializer.DeserializeAsync<BookCatalog>(localStream, JsonOptions)
                        ?? throw new InvalidDataException("Invalid local test catalogue");
                    foreach (var localBook in localCatalog.Books.Where(
                        b => b.Id == "local-sigle-accenti-v2" && !Preferences.Get("hidden." + b.Id, false))) {
                        if (await FileSystem.AppPackageFileExistsAsync("Books/local-sigle-accenti-v2.txt"))
                            imported.Add(localBook);
                    }
                }
                return imported;
            }
        }
    }
    /// <summary>
    /// Opens a book for reading. The test book is returned as parsed. Other non-bundled books get a
    /// missing import date stamped and an outdated import reparsed, then saved progress is
    /// restored. Local books with an old EPUB import and no table of contents may also gain one
    /// from the EPUB.
    /// </summary>
    public async Task<BookContent> ReadAsync(CatalogBook book) {
        var content = await ReadContentAsync(book);
        if (book.Id == "local-sigle-accenti-v2")
            return content;
        // Null and MinValue both mean no date. MinValue is what ParseCloudBookAsync stores when
        // the cloud descriptor has none.
        if (!IsBundledBook(book.Id) && (content.ImportedAtUtc is null ||
            content.ImportedAtUtc == DateTimeOffset.MinValue))
            content = await EnsureImportDateOnOpenAsync(book.Id, content);
        if (!IsBundledBook(book.Id))
            content = await UpgradeOnOpenAsync(book, content);
        await BookImportRevision.RestoreProgressAsync(content);
        if (LibraryCloudService.Enabled && !IsBundledBook(book.Id))
            return content;
        // Local content already at the current import version is returned as is.
        if (content.ImportVersion >= ParagraphRecovery.CurrentVersion)
            return content;
        if (content.DocumentExtension != ".epub" ||
            content.AvailableTableOfContents.Count > 0)
            return content;
        // Prefers an EPUB under Root, then falls back to a copy of the packaged one; null when
        // neither exists.
        var sourceEpub = File.Exists(Path.Combine(Root, book.Id + ".epub"))
            ? Path.Combine(Root, book.Id + ".epub")
            : await CopyBundledEpubAsync(book.Id);
        if (sourceEpub is null) return content;
        try {
            // Ricava il nuovo indice dall’EPUB senza toccare progressi o
            // preferenze: il profilo utente resta indipendente dall’indice.
            var rich = await Task.Run(() =>
                EpubImport.Read(sourceEpub, content.Id, content.Title));
            // The new index is adopted only if the fresh parse has the same chapter count and
            // identical paragraph sequences in every chapter, so the index refers to the same
            // text. Example: 12 parsed chapters against 11 stored keeps content unchanged.
            return rich.Chapters.Count == content.Chapters.Count &&
                   !rich.Chapters.Where((chapter, i)
                       => !chapter.Paragraphs.SequenceEqual(
                           content.Chapters[i].Paragraphs)).Any()
                ? rich.AvailableTableOfContents.Count == 0 ? content
                : content with {
                    TableOfContents = [.. rich.AvailableTableOfContents]
                }
                : content;
        } catch (Exception error) when (error is InvalidDataException or
            System.Xml.XmlException or IOException) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            return content;
        }
    }

    /// <summary>
    /// Picks the reader for the book's source without taking the gate, which lets gated methods
    /// call it.
    /// </summary>
    public Task<BookContent> ReadContentAsync(CatalogBook book) => book.Id switch {
        "local-sigle-accenti-v2" => LoadLocalTestBookAsync(book),
        _ => ReadContentCoreAsync(book)
    };

    /// <summary>
    /// Each nonblank line of the packaged text becomes a trimmed paragraph of one chapter named
    /// after the book. Example: "A\r\n\r\n  B \n" gives ["A", "B"].
    /// </summary>
    async Task<BookContent> LoadLocalTestBookAsync(CatalogBook book) {
        try {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("Books/local-sigle-accenti-v2.txt");
            using var reader = new StreamReader(stream);
            var paragraphs = (await reader.ReadToEndAsync())
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
            return new BookContent(book.Id, book.Title, book.Language,
                new List<BookChapter> { new BookChapter(book.Title, paragraphs) },
                book.Author, null) { DocumentExtension = ".txt" };
        } catch (Exception error) {
            PlaybackLog.WriteException("LibraryStore.localTestBook.read", error);
            throw;
        }
    }

    /// <summary>
    /// Reparses an outdated import with the current parser under the gate, within 60 seconds. A
    /// cloud book's original is fetched to a temporary file; a local one is read from OriginalFile.
    /// The result keeps the title, author, language and import date, carries history from the old
    /// version, and is saved to the cloud or to Root. Recoverable failures return the previous
    /// content unless the cloud state changed.
    /// </summary>
    private async Task<BookContent> UpgradeOnOpenAsync(
        CatalogBook book,
        BookContent previous) {
        // Fast path taken without the gate.
        if (previous.ImportVersion >= ParagraphRecovery.CurrentVersion) return previous;
        await gate.WaitAsync();
        var generation = LibraryCloudService.Generation;
        var cloudEnabled = LibraryCloudService.Enabled;
        string? temporary = null;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = timeout.Token;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try {
            // No upgrade is attempted while storage is switching.
            if (LibraryCloudService.Transitioning) return previous;
            var current = await ReadContentAsync(book);
            // Reread under the gate, since another open may have finished the upgrade meanwhile.
            if (current.ImportVersion >= ParagraphRecovery.CurrentVersion) return current;
            CloudLibrary? cloud = null;
            CloudBook? descriptor = null;
            string original;
            if (cloudEnabled) {
                cloud = await LibraryCloudService.GetAsync(ct);
                descriptor = (await cloud.ListAsync(ct)).FirstOrDefault(item => item.Id == book.Id) ?? throw new FileNotFoundException(UiText.BookNoLongerCloud);
                temporary = Path.Combine(FileSystem.CacheDirectory, Guid.NewGuid().ToString("N") + current.DocumentExtension);
                var bytes = await cloud.ReadOriginalAsync(descriptor, ct);
                await File.WriteAllBytesAsync(temporary, bytes, ct);
                original = temporary;
            } else {
                original = OriginalFile(current);
            }
            PlaybackLog.Write("document.upgrade.begin", detail: $"bookId={book.Id};from={current.ImportVersion};to=3");
            var upgraded = await Task.Run(() => {
                var parsed = DocumentImport.Read(original, current.Id, current.Title + current.DocumentExtension,
                    detail => PlaybackLog.Write("document.parser.summary", detail: detail)) with {
                    Title = current.Title,
                    Author = current.Author,
                    Language = current.Language,
                    ImportedAtUtc = current.ImportedAtUtc
                };
                // An empty result on either side aborts. The InvalidDataException is caught below
                // and the previous content is returned.
                if (BookImportRevision.Paragraphs(parsed).Length == 0 || BookImportRevision.Paragraphs(current).Length == 0)
                    throw new InvalidDataException(UiText.EmptyBook);
                return BookImportRevision.AttachHistory(current, parsed, descriptor?.SyncBookId);
            }, ct);
            ct.ThrowIfCancellationRequested();
            // The thrown IOException meets a changed state in the catch, so it is rethrown instead
            // of being absorbed.
            if (generation != LibraryCloudService.Generation || cloudEnabled != LibraryCloudService.Enabled) throw new IOException(UiText.CloudChanged);
            string path;
            if (cloud is not null && descriptor is not null) {
                var published = await cloud.UpgradeProjectionAsync(descriptor, upgraded, ct);
                // The projection is read back so the returned content matches what was published;
                // the cache path uses the published descriptor's hashes.
                upgraded = await cloud.ReadProjectionAsync(published, ct) ?? throw new InvalidDataException(UiText.InvalidBookData);
                if (generation != LibraryCloudService.Generation || !LibraryCloudService.Enabled) throw new IOException(UiText.CloudChanged);
                path = Path.Combine(LibraryCloudService.CacheRoot, CacheName(published));
            } else {
                path = Path.Combine(Root, CloudLibrary.SafeId(book.Id) + ".json");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name. After a successful move the file is gone, so the delete in
            // finally does nothing.
            var json = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                var text = await Task.Run(() => JsonSerializer.Serialize(upgraded), ct);
                await File.WriteAllTextAsync(json, text, ct);
                File.Move(json, path, true);
            } finally { File.Delete(json); }
            PlaybackLog.Write("document.upgrade.complete", detail: $"bookId={book.Id};version={upgraded.ImportVersion};durationMs={timer.ElapsedMilliseconds}");
            return upgraded;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or OperationCanceledException) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            // After a storage switch the error propagates, so the caller does not keep content
            // belonging to the old state.
            if (generation != LibraryCloudService.Generation || cloudEnabled != LibraryCloudService.Enabled) throw;
            PlaybackLog.Write("document.upgrade.retained", error: error.GetType().Name, detail: $"bookId={book.Id};version={previous.ImportVersion};durationMs={timer.ElapsedMilliseconds}");
            return previous;
        } finally {
            // A failed cleanup is only logged; the gate is released in the inner finally either
            // way.
            try {
                if (temporary is not null) File.Delete(temporary);
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                PlaybackLog.WriteException("LibraryStore.caught", error);
                PlaybackLog.Write("document.upgrade.cleanup-deferred", error: error.GetType().Name);
            } finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Gives a book an import date under the gate and returns the content with the stored date. On
    /// the cloud path the date is migrated with the current time and the list is read again for the
    /// value the cloud now holds. On the local path the JSON file is reread, and written only if it
    /// still lacks a date.
    /// </summary>
    private async Task<BookContent> EnsureImportDateOnOpenAsync(string id, BookContent content) {
        await gate.WaitAsync();
        try {
            if (LibraryCloudService.Enabled) {
                var cloud = await LibraryCloudService.GetAsync();
                // A book missing from the cloud list raises FileNotFoundException.
                var descriptor = (await cloud.ListAsync()).FirstOrDefault(b => b.Id == id) ?? throw new FileNotFoundException(UiText.BookNoLongerCloud);
                await cloud.MigrateImportDateAsync(id, descriptor.EpubHash, DateTimeOffset.UtcNow, CancellationToken.None);
                var migrated = (await cloud.ListAsync()).FirstOrDefault(b => b.Id == id) ?? throw new FileNotFoundException(UiText.BookNoLongerCloud);
                return content with { ImportedAtUtc = migrated.ImportedAtUtc };
            }
            var path = Path.Combine(Root, CloudLibrary.SafeId(id) + ".json");
            var text = await File.ReadAllTextAsync(path);
            var current = JsonSerializer.Deserialize<BookContent>(text, JsonOptions) ?? throw new InvalidDataException(UiText.InvalidBookData);
            if (current.Id != id) throw new InvalidDataException(UiText.InvalidBookData);
            // Rechecked on the fresh file, so a date stamped by an earlier open is kept rather
            // than replaced with now.
            if (current.ImportedAtUtc is null || current.ImportedAtUtc == DateTimeOffset.MinValue) {
                current = current with { ImportedAtUtc = DateTimeOffset.UtcNow };
                var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
                await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(current));
                File.Move(temporary, path, true);
            }
            return content with { ImportedAtUtc = current.ImportedAtUtc };
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Cloud books are read from a local projection cache keyed by CacheName, otherwise from the
    /// cloud projection, otherwise by parsing the cloud original. Local and bundled books come from
    /// Root/id.json, or from the packaged Books/id.json when Root has none.
    /// </summary>
    async Task<BookContent> ReadContentCoreAsync(CatalogBook book) {
        if (LibraryCloudService.Enabled && !IsBundledBook(book.Id)) {
            var generation = LibraryCloudService.Generation;
            var cloud = await LibraryCloudService.GetAsync();
            var descriptor = (await cloud.ListAsync()).FirstOrDefault(b => b.Id == book.Id) ?? throw new FileNotFoundException(UiText.BookNoLongerCloud);
            var cachedProjection = Path.Combine(LibraryCloudService.CacheRoot, CacheName(descriptor));
            if (File.Exists(cachedProjection)) {
                try {
                    var json = await File.ReadAllTextAsync(cachedProjection);
                    var cached = JsonSerializer.Deserialize<BookContent>(json, JsonOptions);
                    // A cached projection is used only if the state is unchanged, and it takes its
                    // Id and import date from the live descriptor. A null, unreadable or invalid
                    // cache falls through to the cloud.
                    if (cached != null && generation == LibraryCloudService.Generation && LibraryCloudService.Enabled) return cached with { Id = descriptor.Id, ImportedAtUtc = descriptor.ImportedAtUtc };
                } catch (Exception error) when (error is IOException or JsonException) {
                    PlaybackLog.WriteException("LibraryStore.caught", error);
                }
            }
            var upgraded = await cloud.ReadProjectionAsync(descriptor) ?? await ParseCloudBookAsync(descriptor, await cloud.ReadOriginalAsync(descriptor), Path.GetDirectoryName(cachedProjection)!, CancellationToken.None);
            // Checked before the cache is written, so a result fetched under an older state is
            // neither cached nor returned.
            if (generation != LibraryCloudService.Generation || !LibraryCloudService.Enabled) throw new IOException(UiText.CloudChanged);
            Directory.CreateDirectory(Path.GetDirectoryName(cachedProjection)!);
            // Temporary file and move, so the cache file is either the old one or complete.
            var temporaryCache = cachedProjection + ".tmp-" + Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(temporaryCache, JsonSerializer.Serialize(upgraded));
            File.Move(temporaryCache, cachedProjection, true);
            return upgraded;
        }
        var presentation = Path.Combine(Root, book.Id + ".json");
        await using var stream = File.Exists(presentation)
            ? File.OpenRead(presentation)
            : await FileSystem.OpenAppPackageFileAsync("Books/" + book.Id + ".json");
        return await JsonSerializer.DeserializeAsync<BookContent>(stream, JsonOptions) ?? throw new InvalidDataException(UiText.EmptyBook);
    }
    /// <summary>
    /// Writes the original into the given directory, rereads it, and requires its hash to equal
    /// EpubHash, otherwise it throws IOException. It then parses with ReadRaw. A missing descriptor
    /// date becomes MinValue, which ReadAsync treats as no date.
    /// </summary>
    static async Task<BookContent> ParseCloudBookAsync(CloudBook descriptor, byte[] original, string directory, CancellationToken ct) {
        Directory.CreateDirectory(directory); var path = Path.Combine(directory, descriptor.Id + descriptor.DocumentExtension);
        await File.WriteAllBytesAsync(path, original, ct);
        var copy = await File.ReadAllBytesAsync(path, ct);
        if (CloudLibrary.Hash(copy) != descriptor.EpubHash) throw new IOException(UiText.DocumentVerificationFailed);
        var parsed = await Task.Run(() => DocumentImport.ReadRaw(path, descriptor.Id, descriptor.Title + descriptor.DocumentExtension), ct);
        return parsed with { ImportedAtUtc = descriptor.ImportedAtUtc ?? DateTimeOffset.MinValue };
    }
    /// <summary>
    /// Reuses an existing copy in the cache directory, otherwise copies the packaged EPUB there. It
    /// returns null when the package has no such file.
    /// </summary>
    static async Task<string?> CopyBundledEpubAsync(string id) {
        try {
            var cachedCopy = Path.Combine(FileSystem.CacheDirectory, id + ".epub");
            if (File.Exists(cachedCopy)) return cachedCopy;
            await using var source = await FileSystem.OpenAppPackageFileAsync("Books/" + id + ".epub");
            await using var destination = File.Create(cachedCopy);
            await source.CopyToAsync(destination); return cachedCopy;
        } catch (FileNotFoundException) { return null; }
    }
    /// <summary>
    /// Stores a picked document as a book under the gate. The bytes are copied to a temporary file
    /// with a 100,000,000-byte cap, and hashing them gives the id. An existing projection for that
    /// id is reused or upgraded, and the book is published to the cloud or written under Root. The
    /// temporary file is deleted and the gate released in every case.
    /// </summary>
    public async Task<BookContent> ImportAsync(Stream source, string filename) {
        if (!SupportedDocumentTypes.Accepts(filename))
            throw new InvalidDataException(UiText.UnsupportedDocument);
        var extension = Path.GetExtension(filename).ToLowerInvariant();
        await gate.WaitAsync();
        var temporary = Path.Combine(FileSystem.CacheDirectory, Guid.NewGuid() + extension);
        try {
            PlaybackLog.Write("document.store.begin", detail: "extension=" + Path.GetExtension(filename).ToLowerInvariant());
            await using (var target = File.Create(temporary)) {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, CancellationToken.None)) > 0) {
                    total += read;
                    // Checked after adding each chunk and before writing it. Example: 99,990,000
                    // bytes so far plus a full 81,920-byte buffer exceeds the cap and throws, so
                    // that chunk is never written.
                    if (total > 100_000_000) throw new InvalidDataException(UiText.DocumentTooLarge);
                    await target.WriteAsync(buffer.AsMemory(0, read));
                }
                PlaybackLog.Write("document.store.copied", detail: $"bytes={total}");
            }
            string id;
            BookContent? previousProjection;
            CloudBook? previousDescriptor;
            // Example: the same bytes named "Notes.PDF" give "import-<64 hex>-pdf", while an EPUB
            // gets no suffix. Reimporting identical bytes yields the same id.
            await using (var hashStream = File.OpenRead(temporary))
                id = "import-" + Convert.ToHexString(await SHA256.HashDataAsync(hashStream))
                    .ToLowerInvariant() + (extension == ".epub" ? "" : "-" + extension.TrimStart('.'));
            previousProjection = null;
            previousDescriptor = null;
            if (LibraryCloudService.Enabled) {
                // Imports are refused while storage is switching.
                if (LibraryCloudService.Transitioning) throw new IOException(UiText.CloudTransitionWait);
                var existingCloud = await LibraryCloudService.GetAsync();
                var existing = (await existingCloud.ListAsync()).FirstOrDefault(entry => entry.Id == id);
                previousDescriptor = existing;
                if (existing is not null) previousProjection = await existingCloud.ReadProjectionAsync(existing);
            } else {
                var presentation = Path.Combine(Root, id + ".json");
                if (File.Exists(presentation)) {
                    var text = await File.ReadAllTextAsync(presentation);
                    previousProjection = JsonSerializer.Deserialize<BookContent>(text, JsonOptions)
                        ?? throw new InvalidDataException(UiText.InvalidBookData);
                    // A stored projection whose id or extension disagrees with the new import
                    // counts as invalid data.
                    if (previousProjection.Id != id ||
                        previousProjection.DocumentExtension != extension)
                        throw new InvalidDataException(UiText.InvalidBookData);
                }
            }
            // With no previous projection, the lifted comparison null >= version is false, so the
            // document is parsed.
            var book = previousProjection?.ImportVersion >= ParagraphRecovery.CurrentVersion
                ? previousProjection
                : await Task.Run(() => DocumentImport.Read(temporary, id, filename,
                    detail => PlaybackLog.Write(
                        "document.parser.summary", detail: detail)));
            // History is carried over only when an older stored import exists and a newer parse
            // replaced it.
            if (previousProjection is not null &&
                previousProjection.ImportVersion < book.ImportVersion)
                book = await Task.Run(() => BookImportRevision.AttachHistory(
                    previousProjection, book,
                    previousDescriptor?.SyncBookId));
            // Every import, including a reimport of the same bytes, gets the current time as its
            // import date.
            book = book with { ImportedAtUtc = DateTimeOffset.UtcNow };
            PlaybackLog.Write("document.store.parsed", detail: $"bookId={id};chapters={book.Chapters.Count}");
            if (LibraryCloudService.Enabled && !IsBundledBook(book.Id)) {
                if (LibraryCloudService.Transitioning) throw new IOException(UiText.CloudTransitionWait);
                var cloud = await LibraryCloudService.GetAsync();
                // For an existing cloud entry with an older projection, the projection is upgraded
                // before the publish.
                if (previousDescriptor is not null && previousProjection is not null &&
                    previousProjection.ImportVersion < book.ImportVersion)
                    await cloud.UpgradeProjectionAsync(previousDescriptor, book);
                await cloud.PublishAsync(book, await File.ReadAllBytesAsync(temporary), CancellationToken.None, true);
                await BookImportRevision.RestoreProgressAsync(book);
                await LibraryCloudService.PublishBootstrapAsync(book);
                return book;
            }
            Directory.CreateDirectory(Root);
            var json = Path.Combine(Root, id + ".json");
            var original = OriginalFile(book);
            // The original is moved into place before the JSON is written. LoadLocalAsync lists
            // books by their JSON files, so a listed book already has its original.
            File.Copy(temporary, original + ".tmp", true);
            File.Move(original + ".tmp", original, true);
            await File.WriteAllTextAsync(json + ".tmp", JsonSerializer.Serialize(book));
            File.Move(json + ".tmp", json, true);
            PlaybackLog.Write("document.store.persisted", detail: "bookId=" + id);
            await BookImportRevision.RestoreProgressAsync(book);
            return book;
        } catch (Exception error) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            PlaybackLog.Write("document.store.failed", error: error.GetType().Name, detail: error.Message);
            throw;
        } finally { File.Delete(temporary); gate.Release(); }
    }
    /// <summary>
    /// Deletes a book under the gate. A non-bundled cloud book is deleted from the cloud and has
    /// its local copy, annotations and reader settings cleared. A local book has its JSON and
    /// originals removed when it is an import or has a JSON under Root. Anything that is not an
    /// import is also hidden, since packaged entries cannot be deleted.
    /// </summary>
    public async Task RemoveAsync(CatalogBook book) {
        await gate.WaitAsync();
        try {
            if (LibraryCloudService.Enabled && !IsBundledBook(book.Id)) {
                if (LibraryCloudService.Transitioning) throw new IOException(UiText.CloudTransitionWait);
                var cloud = await LibraryCloudService.GetAsync();
                var descriptor = (await cloud.ListAsync()).FirstOrDefault(b => b.Id == book.Id) ?? throw new FileNotFoundException(UiText.BookNoLongerCloud);
                await cloud.DeleteBookAsync(descriptor);
                RemoveLocalImportedCopy(book.Id);
                BookAnnotationStore.Remove(book.Id, null);
                ReaderSettings.RemoveBook(book.Id);
                return;
            }
            if (book.Id.StartsWith("import-", StringComparison.Ordinal) ||
                File.Exists(Path.Combine(Root, book.Id + ".json"))) {
                File.Delete(Path.Combine(Root, book.Id + ".json"));
                foreach (var extension in SupportedDocumentTypes.Extensions)
                    File.Delete(OriginalFile(book.Id, extension));
            }
            // The hidden flag keeps a packaged entry out of LoadLocalAsync; imports need no flag
            // once their files are gone.
            if (!book.Id.StartsWith("import-", StringComparison.Ordinal))
                Preferences.Set("hidden." + book.Id, true);
            BookAnnotationStore.Remove(book.Id, "local");
            ReaderSettings.RemoveBook(book.Id);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Moves the library to the cloud under the gate, with a transition active so refreshes and
    /// imports stay away. Each local import is published with its original, its bootstrap and its
    /// annotations. Only after all of them succeed is the cloud marked enabled and local
    /// annotations dropped. Local copies are removed later, and only after verification. Returning
    /// early when the cloud is already enabled still ends the transition.
    /// </summary>
    public async Task EnableCloudAsync(CancellationToken ct) {
        await gate.WaitAsync(ct);
        LibraryCloudService.BeginTransition();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        PlaybackLog.Write("cloud.library.enable.begin");
        try {
            if (LibraryCloudService.Enabled) return;
            var local = await LoadLocalAsync();
            var localBooks = local.Where(b => !IsBundledBook(b.Id)).ToList();
            var cloud = await LibraryCloudService.GetAsync(ct);
            await RemoveLegacyCloudDemosAsync(cloud, ct);
            foreach (var entry in localBooks) {
                var content = await ReadContentAsync(entry);
                var original = File.Exists(OriginalFile(content)) ? OriginalFile(content)
                    : content.DocumentExtension == ".epub" ? await CopyBundledEpubAsync(entry.Id) : null;
                if (original is null) throw new IOException(UiText.DocumentMissing + " " + entry.Title);
                await cloud.PublishAsync(content, await File.ReadAllBytesAsync(original, ct), ct, false);
                // The bootstrap is published only if the book now appears in the cloud list.
                if ((await cloud.ListAsync(ct)).Any(book => book.Id == entry.Id)) await LibraryCloudService.PublishBootstrapAsync(content, ct);
                await BookAnnotationStore.PublishLocalAsync(entry.Id, cloud, ct);
            }
            // Enabled only after every publish succeeded; local annotations are removed only after
            // that.
            LibraryCloudService.SetEnabled(true, cloud.Identity);
            foreach (var entry in localBooks)
                BookAnnotationStore.RemoveLocalAfterPublish(entry.Id);
            try {
                await ReconcileLocalImportedCopiesAsync(cloud, ct);
                await RemoveVerifiedPreviousCopiesAsync(cloud, ct);
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                PlaybackLog.WriteException("LibraryStore.caught", error);
                PlaybackLog.Write("cloud.library.cleanup-deferred", error: error.GetType().Name);
            }
            PlaybackLog.Write("cloud.library.enable.complete", detail: $"books={localBooks.Count};elapsedMs={timer.ElapsedMilliseconds}");
        } catch (Exception error) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            PlaybackLog.Write("cloud.library.enable.failed", error: error.GetType().Name, detail: $"elapsedMs={timer.ElapsedMilliseconds}");
            throw;
        } finally {
            LibraryCloudService.EndTransition();
            gate.Release();
        }
    }


    /// <summary>
    /// Moves the library back to local storage under the gate. It copies the whole cloud into a
    /// fresh staging folder and proves the cloud did not change during the copy. Annotations and
    /// reading positions are restored from the staging copy, which then replaces Root. The callback
    /// decides afterwards whether the copied cloud data is removed.
    /// </summary>
    public async Task DisableCloudAsync(Func<Task<bool>> removeCloudAfterCopy, CancellationToken ct) {
        await gate.WaitAsync(ct);
        LibraryCloudService.BeginTransition();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        PlaybackLog.Write("cloud.library.disable.begin");
        var staging = Path.Combine(FileSystem.AppDataDirectory, "Books-staging-" + Guid.NewGuid().ToString("N"));
        try {
            var cloud = await LibraryCloudService.GetAsync(ct);
            await RemoveLegacyCloudDemosAsync(cloud, ct);
            var books = await cloud.ListAsync(ct);
            // Progress revisions are snapshotted before the long copy. Positions are later applied
            // only where the revision is unchanged, so progress made locally during the copy is
            // kept.
            var localRevisions = books.ToDictionary(b => b.Id, b => ReaderSettings.ProgressRevision(b.Id));
            var hashes = new Dictionary<string, string>();
            // A hash of every cloud file, keyed by path and taken before the copy; it is compared
            // afterwards and handed to the final removal.
            foreach (var path in await cloud.AllFilesAsync(ct)) hashes[path] = CloudLibrary.Hash(await cloud.ReadSupportAsync(path, ct));
            var importVersions = new Dictionary<string, int>(StringComparer.Ordinal);
            // For each book the original, the projection (from the cloud, or else parsed from the
            // bytes) and its import version go into staging. This is the id.json and original
            // layout that Root is read with.
            await cloud.CopyToLocalAsync(staging, async (descriptor, bytes, token) => {
                await File.WriteAllBytesAsync(Path.Combine(staging, descriptor.Id + descriptor.DocumentExtension), bytes, token);
                var content = await cloud.ReadProjectionAsync(descriptor, token) ?? await ParseCloudBookAsync(descriptor, bytes, staging, token);
                importVersions[descriptor.Id] = content.ImportVersion;
                await File.WriteAllTextAsync(Path.Combine(staging, descriptor.Id + ".json"), JsonSerializer.Serialize(content), token);
            }, ct);
            var remaining = await cloud.AllFilesAsync(ct);
            // Any file added, removed or changed since the hashing aborts with CloudChanged,
            // before the local folder has been touched.
            if (!hashes.Keys.Order().SequenceEqual(remaining.Order())) throw new IOException(UiText.CloudChanged);
            foreach (var path in remaining)
                if (!hashes.TryGetValue(path, out var expected) || expected != CloudLibrary.Hash(await cloud.ReadSupportAsync(path, ct))) throw new IOException(UiText.CloudChanged);
            var restoredPositions = new List<(string BookId, ReadingPositionSyncRecord Position)>();
            foreach (var descriptor in books) {
                var positionDirectory = Path.Combine(staging, "CloudSupport", "Library", "Positions", descriptor.SyncBookId);
                // Position records are read from the staged copy of each book's position folder; a
                // missing folder gives no records.
                var records = Directory.Exists(positionDirectory) ? Directory.GetFiles(positionDirectory, "*.json").Select(p => ReadingPositionSyncCoordinator.Deserialize(File.ReadAllText(p))).ToArray() : Array.Empty<ReadingPositionSyncRecord>();
                await BookAnnotationStore.RestoreLocalAsync(
                    descriptor, staging, cloud.Identity, ct);
                var position = ReadingPositionSyncCoordinator.LibraryPosition(records.Where(r => r.SyncBookId == descriptor.SyncBookId));
                if (position is not null) restoredPositions.Add((descriptor.Id, position));
            }
            var previous = Root + "-previous-" + Guid.NewGuid().ToString("N");
            // The current Root moves aside to a unique "-previous-" folder.
            // RemoveVerifiedPreviousCopiesAsync deletes such folders on a later cloud load, but
            // only once the cloud is verified to hold their books.
            if (Directory.Exists(Root)) Directory.Move(Root, previous);
            try { Directory.Move(staging, Root); }
            catch (Exception error) {
                PlaybackLog.WriteException("LibraryStore.cleanup.failed", error, detail: "DisableCloudAsync");
                // If the staging move fails, the old folder is put back only when nothing has
                // taken its place, then the error propagates.
                if (Directory.Exists(previous) && !Directory.Exists(Root)) Directory.Move(previous, Root);
                throw;
            }
            foreach (var restored in restoredPositions.Where(restored => localRevisions[restored.BookId] == ReaderSettings.ProgressRevision(restored.BookId))) {
                ReaderSettings.SetReadingProgress(
                    restored.BookId, restored.Position.GlobalParagraphIndex,
                    restored.Position.SentenceIndex, true);
                BookImportRevision.AcceptProgressVersion(
                    restored.BookId, importVersions[restored.BookId]);
            }
            // Il catalogo pacchettizzato è la base. I libri cloud importati
            // restano salvati localmente; i predefiniti sincronizzati nascosti
            // localmente possono ora riapparire.
            await using var packaged = await FileSystem.OpenAppPackageFileAsync("Books/catalog.json");
            var catalog = await JsonSerializer.DeserializeAsync<BookCatalog>(packaged, JsonOptions, ct);
            // Each non-bundled packaged entry is hidden unless the cloud listed it. Example: an
            // entry the cloud held gets hidden set to false and reappears.
            foreach (var entry in (catalog?.Books ?? []).Where(b => !IsBundledBook(b.Id)))
                Preferences.Set("hidden." + entry.Id, !books.Any(b => b.Id == entry.Id));
            // Disabled before the optional removal, so the local switch has already taken effect
            // when the callback is asked about deleting the cloud data.
            LibraryCloudService.SetEnabled(false, cloud.Identity);
            if (await removeCloudAfterCopy()) await cloud.RemoveCopiedCloudDataAsync(hashes, ct);
            PlaybackLog.Write("cloud.library.disable.complete", detail: $"books={books.Count};elapsedMs={timer.ElapsedMilliseconds}");
        } catch (Exception error) {
            PlaybackLog.WriteException("LibraryStore.caught", error);
            PlaybackLog.Write("cloud.library.disable.failed", error: error.GetType().Name, detail: $"elapsedMs={timer.ElapsedMilliseconds}");
            throw;
        } finally { LibraryCloudService.EndTransition(); gate.Release(); }
    }
}
