/*
 * Keeps a cloud library as a flat set of relative paths behind ICloudLibraryFiles. It stores JSON
 * manifests in Library/Metadata, originals by SHA-256 in Library/Documents, content projections in
 * Library/Metadata/Content named by their own hash, reading positions in Library/Positions/{sync
 * id}/{device}.json, and annotations in Library/Annotations/{book id}/. PublishAsync and
 * UpgradeProjectionAsync write content-addressed objects first and verify each by reading it back
 * and rehashing it. They write the manifest last, which is the step that makes new content visible
 * to ListAsync. Deletion removes only objects that no remaining manifest still uses. Copy-out and
 * removal refuse to finish if the file listing or the file hashes change in between.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Leggio.Documents;

namespace LanriRix.Maui;

/// <summary>
/// Holds no cached listing, so each public call starts from a fresh ListAsync and sees any changes
/// other devices made between calls.
/// </summary>
public sealed class CloudLibrary(ICloudLibraryFiles files)
{
    private readonly ICloudLibraryFiles files = files;
    public string Identity => files.Identity;
    /// <summary>
    /// Only deserialization is affected by this option, so the writes below that serialize without
    /// it produce the same property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The extension test ignores case, so "Notes.JSON" counts the same as a document type that
    /// SupportedDocumentTypes accepts.
    /// </summary>
    public static bool IsDiscoverableFile(string path) =>
        path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
        SupportedDocumentTypes.Accepts(path);
    /// <summary>
    /// Produces 64 lowercase hex characters, the form ValidHash checks and the content paths use as
    /// file names, so identical bytes always map to one object path.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Accepts 1 to 160 ASCII letters, digits, '-' or '_'. An id can therefore never hold '/' or
    /// '.' and always stays a single path segment: "book_01" passes, while "" or "a/b" throws.
    /// </summary>
    public static string SafeId(string id)
    {
        if (id.Length <= 0 || id.Length > 160 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new InvalidDataException(UiText.InvalidBookData);
        return id;
    }

    private static string Manifest(string id) => $"Library/Metadata/{SafeId(id)}.json";

    /// <summary>
    /// A null hash fails the length test, so this returns false without throwing.
    /// </summary>
    private static bool ValidHash(string? hash) => hash?.Length == 64 && hash.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Books with the same hash and extension resolve to the same path, which DeleteBookCoreAsync
    /// relies on to keep a shared original. The extension comes from DocumentFormats applied to a
    /// synthetic file name rather than being used raw.
    /// </summary>
    public static string OriginalPath(CloudBook book)
    {
        if (!ValidHash(book.EpubHash)) throw new InvalidDataException(UiText.InvalidBookData);
        var extension = DocumentFormats.Extension("document" + book.DocumentExtension);
        return $"Library/Documents/{book.EpubHash}{extension}";
    }
    private static string ProjectionPath(string hash)
    {
        if (!ValidHash(hash)) throw new InvalidDataException(UiText.InvalidBookData);
        return $"Library/Metadata/Content/{hash}.json";
    }

    public async Task<IReadOnlyList<CloudBook>> ListAsync(CancellationToken ct = default)
    {
        var paths = await files.ListAsync(ct);
        var books = new List<CloudBook>();
        // Keeps only direct children of Library/Metadata. For example, "Library/Metadata/abc.json"
        // is listed, while "Library/Metadata/Content/<hash>.json" is excluded by the '/' test.
        foreach (var path in paths.Where(p => p.StartsWith("Library/Metadata/", StringComparison.Ordinal) &&
            p.EndsWith(".json", StringComparison.Ordinal) && !p["Library/Metadata/".Length..].Contains('/')))
        {
            // The file name is the book id, and the manifest's Id must repeat it exactly.
            var id = Path.GetFileNameWithoutExtension(path);
            byte[] data;
            try { data = await files.ReadAsync(path, ct); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // A normal library listing merges one device snapshot at a time.
                // A concurrent upload or removal can therefore make a cached
                // path stale without making the remainder of the library invalid.
                ct.ThrowIfCancellationRequested();
                PlaybackLog.Write(
                    "cloud.library.metadata-missing",
                    0, -1, exception.GetType().Name, $"bookId={id}");
                continue;
            }

            // Any other read failure, or a manifest that fails to parse or validate, is not caught
            // here and fails the whole listing.
            var book = System.Text.Json.JsonSerializer.Deserialize<CloudBook>(data, Json)
                       ?? throw new InvalidDataException(UiText.InvalidBookData);
            if (book.Id != id || !ValidHash(book.EpubHash)) throw new InvalidDataException(UiText.InvalidBookData);
            // OriginalPath is called only for its validation of the hash; its result is discarded.
            SafeId(book.Id); SafeId(book.SyncBookId); OriginalPath(book);
            // A non-EPUB manifest is invalid without a projection, because PublishAsync attaches
            // one to every non-EPUB book.
            if (book.DocumentExtension != ".epub" && book.ProjectionHash == null)
                throw new InvalidDataException(UiText.InvalidBookData);
            if (book.ProjectionHash != null) ProjectionPath(book.ProjectionHash);
            books.Add(book);
        }
        // Sorted newest import first, with Id passed as the second key.
        return ImportedBookOrdering.NewestFirst(books, b => b.ImportedAtUtc, b => b.Id);
    }

    /// <summary>
    /// Uploads a locally imported book. The call either reuses or upgrades an existing projection,
    /// or creates one, then verifies the original and writes or adjusts the manifest. When
    /// updateImportDate is true, an existing manifest's date may be replaced.
    /// </summary>
    public async Task PublishAsync(
        BookContent book,
        byte[] original,
        CancellationToken ct,
        bool updateImportDate = false)
    {
        // A bundled sample is always the current local build. Do not let an
        // old cloud manifest, paragraph list, or cached EPUB supersede
        // or join it; the cloud remains per-device support data for the user's
        // own imported documents.
        if (LibraryStore.IsBundledBook(book.Id)) return;

        // One listing serves every existence check below; each content write is still followed by
        // a read-back hash check.
        var paths = await files.ListAsync(ct);
        var hash = CloudLibrary.Hash(original);
        // The sync id is derived from the non-blank paragraphs of all chapters.
        // ReadProjectionAsync recomputes it the same way and rejects a mismatch.
        var cloud = new CloudBook(
            book.Id, book.Title, book.Author, book.Language, hash,
            ReadingPositionSyncCoordinator.StableBookId(
                book.Chapters.SelectMany(c => c.Paragraphs).Where(p => !string.IsNullOrWhiteSpace(p))),
            book.ImportedAtUtc) { DocumentExtension = book.DocumentExtension };
        var originalPath = OriginalPath(cloud);
        CloudBook? existing = null;
        // The same id with different bytes or a different extension is refused as a conflict
        // instead of being overwritten.
        if (paths.Contains(Manifest(book.Id)))
        {
            var bytes = await files.ReadAsync(Manifest(book.Id), ct);
            existing = System.Text.Json.JsonSerializer.Deserialize<CloudBook>(bytes, Json)
                       ?? throw new InvalidDataException(UiText.InvalidBookData);
            if (existing.Id != book.Id || existing.EpubHash != hash ||
                existing.DocumentExtension != cloud.DocumentExtension)
                throw new IOException(UiText.BookIdConflict);
        }
        // Non-EPUB documents, and EPUBs with a parser revision, go through the projection path. A
        // plain EPUB skips straight to storing the original.
        if (book.DocumentExtension != ".epub" || book.ParserRevision != null)
        {
            if (existing?.ProjectionHash != null)
            {
                // An existing projection must be readable and valid, otherwise the publish stops.
                var previous = await ReadProjectionAsync(existing, ct) ??
                               throw new InvalidDataException(UiText.InvalidBookData);
                // A parser or layout-model upgrade must replace the recoverable
                // projection cloud-first. Leaving a newer local revision was
                // fast but would let a second device keep decoding stale text.
                if (previous.ImportVersion < book.ImportVersion)
                {
                    // Runs AttachHistory on the thread pool, building the replacement from the
                    // cloud projection, the local book and the existing sync id.
                    var replacement = await Task.Run(
                        () => BookImportRevision.AttachHistory(previous, book, existing.SyncBookId), ct);
                    // The original is stored and verified before UpgradeProjectionAsync runs, so
                    // the upgraded manifest never refers to an unchecked original.
                    if (!paths.Contains(originalPath)) await files.WriteAsync(originalPath, original, ct);
                    await ReadOriginalAsync(existing, ct);
                    var upgraded = await UpgradeProjectionAsync(existing, replacement, ct);
                    // The date rewrite starts from the upgraded manifest, so it keeps the new
                    // projection hash and sync id.
                    if (updateImportDate && book.ImportedAtUtc is { } replacementImportedAt)
                        await files.WriteAsync(Manifest(book.Id), JsonSerializer.SerializeToUtf8Bytes(
                            upgraded with { ImportedAtUtc = replacementImportedAt }), ct);
                    return;
                }
                // Older clients, or temporary reads during an in-flight export,
                // must never overwrite a newer converter's reusable projection.
                if (existing.SyncBookId != cloud.SyncBookId) throw new IOException(UiText.BookIdConflict);
                cloud = cloud with { ProjectionHash = existing.ProjectionHash, SyncBookId = existing.SyncBookId };
            }
            else if (existing != null && (book.DocumentExtension != ".epub" || !updateImportDate))
            {
                // A manifest is the only cloud object that other devices use
                // as the source of truth. Never silently overwrite a different
                // converted projection just because a local file name repeats.
                throw new IOException(UiText.BookIdConflict);
            }
            else
            {
                // The import date is cleared before hashing, so the same content imported at
                // different times yields the same projection bytes and path. ReadProjectionAsync
                // puts the manifest's date back.
                var sanitized = book with { ImportedAtUtc = null };
                var projection = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(sanitized, Json);
                var projectionHash = Hash(projection);
                var projectionPath = ProjectionPath(projectionHash);
                // Writes only when the path is not already listed, but always reads the object
                // back and rehashes it.
                if (!paths.Contains(projectionPath)) await files.WriteAsync(projectionPath, projection, ct);
                var current = await files.ReadAsync(projectionPath, ct);
                if (Hash(current) != projectionHash) throw new IOException(UiText.DocumentVerificationFailed);
                cloud = cloud with { ProjectionHash = projectionHash };
            }
        }
        // Same write-if-absent and verify rule for the original; a mismatch stops before any
        // manifest is written.
        if (!paths.Contains(originalPath)) await files.WriteAsync(originalPath, original, ct);
        var written = await files.ReadAsync(originalPath, ct);
        if (CloudLibrary.Hash(written) != hash) throw new IOException(UiText.DocumentVerificationFailed);
        // Legacy metadata embeds its complete content and has no separate projection object.
        // Add an explicit, verified projection for a new binary source limited to a
        // reworked existing manifest.
        if (existing != null && existing.ProjectionHash == null && cloud.ProjectionHash != null)
            await files.WriteAsync(Manifest(book.Id), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(cloud, Json), ct);
        else if (existing != null)
        {
            // For example, if the existing manifest has no date and the book has one, the date is
            // written even without updateImportDate. Projection fields stay those of the existing
            // manifest.
            if (book.ImportedAtUtc.HasValue && (updateImportDate || !existing.ImportedAtUtc.HasValue))
                await files.WriteAsync(Manifest(book.Id), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    existing with { ImportedAtUtc = book.ImportedAtUtc }), ct);
        }
        else await files.WriteAsync(Manifest(book.Id), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(cloud, Json), ct);
    }

    public async Task<byte[]> ReadOriginalAsync(CloudBook book, CancellationToken ct = default)
    {
        var data = await files.ReadAsync(OriginalPath(book), ct);
        // The hash check detects a changed or truncated original, which is reported as
        // DocumentInvalid.
        if (Hash(data) != book.EpubHash) throw new InvalidDataException(UiText.DocumentInvalid);
        return data;
    }

    /// <summary>
    /// Replaces expected's projection with replacement. It first checks that the manifest still
    /// matches expected and that no equal or newer projection is already stored. It migrates
    /// positions if the sync id changes, then rechecks and rewrites the manifest.
    /// </summary>
    internal async Task<CloudBook> UpgradeProjectionAsync(
        CloudBook expected,
        BookContent replacement,
        CancellationToken ct = default)
    {
        var manifest = Manifest(expected.Id);
        async Task<CloudBook> ReadCurrentAsync() =>
            JsonSerializer.Deserialize<CloudBook>(await files.ReadAsync(manifest, ct), Json) ??
            throw new InvalidDataException(UiText.InvalidBookData);
        // Id, original hash and extension must still match, or the call is treated as a conflict
        // rather than a concurrent change.
        var current = await ReadCurrentAsync();
        if (current.Id != replacement.Id || current.EpubHash != expected.EpubHash ||
            current.DocumentExtension != replacement.DocumentExtension)
            throw new IOException(UiText.BookIdConflict);
        // Another device may have won the same race after an earlier read.
        // A lower converter version must not remove its reusable projection.
        var existing = await ReadProjectionAsync(current, ct);
        // A missing projection gives a null version, so this comparison is false and the upgrade
        // continues.
        if (existing?.ImportVersion >= replacement.ImportVersion) return current;
        // Any change to the projection or sync id since expected was read means another writer
        // intervened.
        if (current.ProjectionHash != expected.ProjectionHash || current.SyncBookId != expected.SyncBookId)
            throw new IOException(UiText.CloudChanged);
        // Convert and serialize off the UI thread. The expected manifest check
        // above has already ensured another device did not win the race.
        var prepared = await Task.Run(() => (
            Bytes: JsonSerializer.SerializeToUtf8Bytes(replacement with { ImportedAtUtc = null }, Json),
            SyncId: BookImportRevision.Projection(replacement)), ct);
        var projection = prepared.Bytes;
        var hash = Hash(projection);
        var path = ProjectionPath(hash);
        // Written without a listing check; the read back below confirms the stored bytes hash to
        // the new name.
        await files.WriteAsync(path, projection, ct);
        if (Hash(await files.ReadAsync(path, ct)) != hash) throw new IOException(UiText.DocumentVerificationFailed);
        // A converter can deterministically group two previously separate
        // projections. Preserve the latest remote position when one book moves
        // to the other book's logical identity.
        var syncId = prepared.SyncId;
        if (syncId != current.SyncBookId)
        {
            // The replacement's history must record the old sync id; otherwise positions cannot be
            // mapped and the upgrade stops.
            var map = replacement.ImportHistory.FirstOrDefault(entry => entry.Projection == current.SyncBookId) ??
                      throw new InvalidDataException(UiText.InvalidBookData);
            // Collects every device's record under the old sync id, because current is the only
            // book passed.
            foreach (var record in await DownloadPositionsAsync(new[] { current }, ct))
            {
                // Each device's position moves to its own file in the new sync id's folder.
                var target = $"Library/Positions/{SafeId(syncId)}/{SafeId(record.DeviceId)}.json";
                // Mapping a position can be CPU-intensive on a large book.
                // Keep this off the UI thread.
                var position = await Task.Run(
                    () => BookImportRevision.Position(
                        replacement, map, record.GlobalParagraphIndex),
                    ct);
                // Remaining time no longer applies after remapping, so it is cleared and flagged
                // provisional.
                var migrated = record with
                {
                    SyncBookId = syncId,
                    GlobalParagraphIndex = position.Paragraph,
                    SentenceIndex = position.Sentence,
                    RemainingSeconds = null,
                    RemainingTimeProvisional = true
                };
                // The listing is fetched again for each record, so a file another device wrote in
                // the meantime is seen.
                if ((await files.ListAsync(ct)).Contains(target))
                {
                    // An existing record is kept when its schema differs from the current one, or
                    // when LibraryPosition picks it over the migrated record.
                    var existingPosition =
                        ReadingPositionSyncCoordinator.Deserialize(
                            Encoding.UTF8.GetString(await files.ReadAsync(target, ct)));
                    // Do not let an out-of-order migration downgrade a newer
                    // destination-device position that another device uploaded.
                    if (existingPosition.SchemaVersion != ReadingPositionSyncRecord.CurrentSchemaVersion ||
                        ReadingPositionSyncCoordinator.LibraryPosition(new[] { existingPosition, migrated }) ==
                        existingPosition)
                        continue;
                }
                await files.WriteAsync(target, Encoding.UTF8.GetBytes(ReadingPositionSyncCoordinator.Serialize(migrated)), ct);
            }
        }
        // The version check protects the manifest against trampling a concurrent device.
        var latest = await ReadCurrentAsync();
        if (latest.EpubHash != current.EpubHash || latest.ProjectionHash != current.ProjectionHash ||
            latest.SyncBookId != current.SyncBookId) throw new IOException(UiText.CloudChanged);
        // Builds the update from latest rather than current, so other fields written since the
        // first read are kept.
        var updated = latest with { ProjectionHash = hash, SyncBookId = syncId };
        await files.WriteAsync(manifest, JsonSerializer.SerializeToUtf8Bytes(updated, Json), ct);
        // The read back confirms this write was the one that stuck.
        var actual = await ReadCurrentAsync();
        if (actual.ProjectionHash != hash || actual.SyncBookId != syncId) throw new IOException(UiText.CloudChanged);
        return actual;
    }

    /// <summary>
    /// Returns null for a manifest without a projection. Otherwise it checks the hash, the id, the
    /// extension, that no chapter or paragraph list is null, that a parser revision is present, and
    /// that the paragraphs reproduce the manifest's sync id.
    /// </summary>
    public async Task<BookContent?> ReadProjectionAsync(CloudBook book, CancellationToken ct = default)
    {
        if (book.ProjectionHash == null) return null;
        var bytes = await files.ReadAsync(ProjectionPath(book.ProjectionHash), ct);
        if (Hash(bytes) != book.ProjectionHash) throw new InvalidDataException(UiText.DocumentInvalid);
        var content = System.Text.Json.JsonSerializer.Deserialize<BookContent>(bytes, Json) ??
                      throw new InvalidDataException(UiText.InvalidBookData);
        if (content.Id != book.Id || content.DocumentExtension != book.DocumentExtension ||
            content.Chapters == null || content.Chapters.Any(chapter => chapter == null || chapter.Paragraphs == null) ||
            string.IsNullOrWhiteSpace(content.ParserRevision) ||
            ReadingPositionSyncCoordinator.StableBookId(content.Chapters.SelectMany(c => c.Paragraphs).Where(p => !string.IsNullOrWhiteSpace(p))) != book.SyncBookId)
            throw new InvalidDataException(UiText.InvalidBookData);
        // The projection is stored without a date, so the manifest supplies it, falling back to
        // DateTimeOffset.MinValue when there is none.
        return content with { ImportedAtUtc = book.ImportedAtUtc ?? DateTimeOffset.MinValue };
    }

    /// <summary>
    /// Fills in an import date only when the manifest has none or has MinValue, stores it as UTC,
    /// and confirms the stored date by reading it back.
    /// </summary>
    public async Task MigrateImportDateAsync(string id, string epubHash, DateTimeOffset date, CancellationToken ct)
    {
        if (date == DateTimeOffset.MinValue) return;
        // Read-merge-write one cloud object at a time.
        string path = Manifest(id);
        var book = JsonSerializer.Deserialize<CloudBook>(await files.ReadAsync(path, ct), Json) ??
                   throw new InvalidDataException(UiText.InvalidBookData);
        if (book.Id != id || book.EpubHash != epubHash) throw new IOException(UiText.BookIdConflict);
        if (book.ImportedAtUtc is { } existing && existing != DateTimeOffset.MinValue) return;

        await files.WriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(book with { ImportedAtUtc = date.ToUniversalTime() }), ct);
        var actual = JsonSerializer.Deserialize<CloudBook>(await files.ReadAsync(path, ct), Json);
        if (actual?.Id != id || actual.EpubHash != epubHash || actual.ImportedAtUtc is null) throw new IOException(UiText.CloudChanged);
    }

    /// <summary>
    /// Deletes a book's annotation files and then its library objects. On any failure, annotations
    /// that are already gone are rewritten from in-memory backups, but only while the manifest
    /// still exists; the error is then rethrown.
    /// </summary>
    public async Task DeleteBookAsync(CloudBook book, CancellationToken ct = default)
    {
        string annotationPrefix = $"Library/Annotations/{SafeId(book.Id)}/";
        var backups = new Dictionary<string, byte[]>();
        var before = await files.ListAsync(ct);
        foreach (var path in before.Where(p => p.StartsWith(annotationPrefix, StringComparison.Ordinal)))
        {
            backups[path] = await files.ReadAsync(path, ct);
        }

        try
        {
            foreach (string path in backups.Keys) await files.DeleteAsync(path, ct);
            await DeleteBookCoreAsync(book, ct);
        }
        catch (Exception exception)
        {
            // While the manifest is still present the book stays discoverable
            // for a retry, so restore the annotation files that are already gone.
            PlaybackLog.WriteException("CloudLibrary.cleanup.failed", exception);
            // CancellationToken.None lets the restore run even when the failure was a
            // cancellation.
            var existing = await files.ListAsync(CancellationToken.None);
            if (existing.Contains(Manifest(book.Id)))
            {
                foreach (var (path, data) in backups
                    .Where(p => !existing.Contains(p.Key)))
                    await files.WriteAsync(path, data, CancellationToken.None);
            }
            throw;
        }
    }

    /// <summary>
    /// Deletion order is: manifest, then the original (unless shared), then the projection (unless
    /// shared), then positions (unless the sync id is shared). Failures in the last two are logged
    /// and tolerated.
    /// </summary>
    private async Task DeleteBookCoreAsync(CloudBook book, CancellationToken ct)
    {
        // Shared originals, projections and positions are removed only when
        // no other book still uses them. The manifest is restored if the
        // original cannot be removed, so the book remains available for retry.
        var remaining = (await ListAsync(ct)).Where(candidate => candidate.Id != book.Id).ToArray();
        // The sharing test does not depend on the path, so either every position file of the sync
        // id is selected or none is.
        var positions = (await files.ListAsync(ct))
            .Where(p => !remaining.Any(b => b.SyncBookId == book.SyncBookId) &&
                        p.StartsWith($"Library/Positions/{book.SyncBookId}/", StringComparison.Ordinal))
            .ToArray();
        var manifest = Manifest(book.Id);
        // The manifest bytes are kept in memory so the manifest can be restored if deleting the
        // original fails.
        var manifestBytes = await files.ReadAsync(manifest, ct);
        await files.DeleteAsync(manifest, ct);
        if (!remaining.Any(b => OriginalPath(b) == OriginalPath(book)))
            try { await files.DeleteAsync(OriginalPath(book), ct); }
            catch (Exception exception)
            {
                PlaybackLog.WriteException("CloudLibrary.cleanup.failed", exception);
                try
                {
                    await files.WriteAsync(manifest, manifestBytes, CancellationToken.None);
                }
                catch (Exception rollback)
                {
                    PlaybackLog.WriteException("CloudLibrary.caught", rollback);
                    // If even the restore fails, the rollback error is wrapped as
                    // CloudDeleteIncomplete; otherwise the original deletion error is rethrown
                    // below.
                    throw new IOException(UiText.CloudDeleteIncomplete, rollback);
                }
                throw;
            }
        // Other errors propagate, but IO or access failures only leave the projection in place
        // while the deletion still counts as done.
        if (book.ProjectionHash != null && !remaining.Any(b => b.ProjectionHash == book.ProjectionHash))
            try { await files.DeleteAsync(ProjectionPath(book.ProjectionHash), ct); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Keep the shared artifact for older clients but do not fail the
                // user's removal merely because provider metadata is stale.
                PlaybackLog.WriteException("CloudLibrary.caught", exception);
                PlaybackLog.Write(
                    "cloud.library.projection-cleanup-deferred",
                    0, -1, exception.GetType().Name, null);
            }
        // Cancellation is also swallowed here, so cancelling during position cleanup does not fail
        // a deletion that has already removed the manifest.
        foreach (string path in positions)
            try { await files.DeleteAsync(path, ct); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                PlaybackLog.WriteException("CloudLibrary.caught", exception);
                PlaybackLog.Write(
                    "cloud.library.position-cleanup-deferred",
                    0, -1, exception.GetType().Name, null);
            }
    }

    /// <summary>
    /// Reads every JSON file in the book's annotation folder, one document per file, and merges
    /// them; with no files, Merge receives an empty array.
    /// </summary>
    public async Task<BookAnnotationDocument> ReadAnnotationsAsync(string book, CancellationToken ct)
    {
        var documents = new List<BookAnnotationDocument>();
        var paths = (await files.ListAsync(ct))
            .Where(p => p.StartsWith($"Library/Annotations/{SafeId(book)}/", StringComparison.Ordinal) &&
                        p.EndsWith(".json", StringComparison.Ordinal)).ToArray();
        // The log carries a SHA-256 of the book id instead of the id itself.
        var bookKey = CloudLibrary.Hash(System.Text.Encoding.UTF8.GetBytes(book));
        PlaybackLog.WriteDeferred(
            "book.annotations.remote.discovered",
            0, -1, null, $"bookKey={bookKey};files={paths.Length}");
        foreach (var path in paths)
            documents.Add(BookAnnotations.Deserialize(await files.ReadAsync(path, ct), book));
        var merged = BookAnnotations.Merge(book, documents.ToArray());
        PlaybackLog.WriteDeferred(
            "book.annotations.remote.read",
            0, -1, null, $"bookKey={bookKey};files={paths.Length};entries={merged.Entries.Count}");
        return merged;
    }
    /// <summary>
    /// These pass-throughs use the path as given, with none of the id or hash checks the book
    /// methods apply.
    /// </summary>
    public Task WriteSupportAsync(string path, byte[] data, CancellationToken ct) => files.WriteAsync(path, data, ct);
    public Task<IReadOnlyList<string>> AllFilesAsync(CancellationToken ct) => files.ListAsync(ct);
    public Task<byte[]> ReadSupportAsync(string path, CancellationToken ct) => files.ReadAsync(path, ct);

    /// <summary>
    /// Returns position records for the given books' sync ids. Files that disappear are skipped,
    /// and so are files that cannot be read or parsed, after a cancellation check.
    /// </summary>
    public async Task<IReadOnlyList<ReadingPositionSyncRecord>> DownloadPositionsAsync(IReadOnlyList<CloudBook> books, CancellationToken ct)
    {
        var records = new List<ReadingPositionSyncRecord>();
        // The book index has already resolved every logical sync directory.
        // List the cloud files once instead of once per book.
        var prefixes = books
            .Select(book => $"Library/Positions/{SafeId(book.SyncBookId)}/")
            .Distinct().ToArray();
        // One listing covers all books; the prefixes are deduplicated, so books sharing a sync id
        // are scanned once.
        foreach (var path in (await files.ListAsync(ct)).Where(
            path => path.EndsWith(".json", StringComparison.Ordinal) &&
                    prefixes.Any(prefix => path.StartsWith(prefix, StringComparison.Ordinal))))
        {
            ct.ThrowIfCancellationRequested();
            byte[] data;
            try { data = await files.ReadAsync(path, ct); }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // Positions are advisory and another device may remove or
                // atomically replace one between a listing and its read. Skip
                // that transient snapshot without blocking the books listing.
                ct.ThrowIfCancellationRequested();
                PlaybackLog.Write(
                    "library.position.summary.missing",
                    0, -1, exception.GetType().Name, $"path={path}");
                continue;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                PlaybackLog.WriteException("CloudLibrary.caught", exception);
                // Keep cancellation deterministic instead of treating an
                // invalidated provider operation as an unreadable record.
                ct.ThrowIfCancellationRequested();
                PlaybackLog.Write(
                    "library.position.summary.unavailable",
                    0, -1, exception.GetType().Name,
                    CloudConflictDiagnostics.FileReference(path));
                continue;
            }
            try
            {
                var record = ReadingPositionSyncCoordinator.Deserialize(Encoding.UTF8.GetString(data));
                // A record counts only when its own sync id belongs to a requested book and it
                // lies in that id's folder. An invalid sync id throws from SafeId, which is logged
                // as invalid below.
                if (books.Any(book => book.SyncBookId == record.SyncBookId) &&
                    path.StartsWith($"Library/Positions/{SafeId(record.SyncBookId)}/", StringComparison.Ordinal))
                    records.Add(record);
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException)
            {
                PlaybackLog.WriteException("CloudLibrary.caught", exception);
                PlaybackLog.Write(
                    "library.position.summary.invalid",
                    0, -1, exception.GetType().Name, null);
            }
        }
        return records;
    }

    /// <summary>
    /// Hands each book and its verified original to saveBook. It then copies every other listed
    /// file into destination/CloudSupport and fails if the listing changed while copying.
    /// </summary>
    public async Task CopyToLocalAsync(string destination, Func<CloudBook, byte[], CancellationToken, Task> saveBook, CancellationToken ct)
    {
        Directory.CreateDirectory(destination);
        var before = await files.ListAsync(ct);
        var books = await ListAsync(ct);
        foreach (var book in books)
        {
            ct.ThrowIfCancellationRequested();
            await saveBook(book, await ReadOriginalAsync(book, ct), ct);
        }
        // Original and hashed content are installed by `saveBook`; do not
        // copy them a second time as support/cloud-only data.
        var copiedContentFiles = new HashSet<string>(
            books.Select(OriginalPath).Concat(
            books.Where(b => b.ProjectionHash != null)
                .Select(b => ProjectionPath(b.ProjectionHash!))));
        foreach (var path in before.Where(p => !copiedContentFiles.Contains(p)))
        {
            // Every path segment, without its extension, must pass SafeId. For example,
            // "Library/Positions/x/y.json" checks "Library", "Positions", "x" and "y", and one
            // failure stops the copy.
            foreach (var part in path.Split('/'))
                SafeId(Path.GetFileNameWithoutExtension(part));
            var bytes = await files.ReadAsync(path, ct);
            // Position files are parsed only to validate them; the raw bytes are what gets copied.
            if (path.StartsWith("Library/Positions/", StringComparison.Ordinal))
                _ = ReadingPositionSyncCoordinator.Deserialize(Encoding.UTF8.GetString(bytes));
            var output = Path.Combine(destination, "CloudSupport", path);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            await File.WriteAllBytesAsync(output, bytes, ct);
            // Each copied file is read back and compared byte for byte.
            var readback = await File.ReadAllBytesAsync(output, ct);
            if (!bytes.SequenceEqual(readback)) throw new IOException(UiText.LocalCopyFailed);
        }
        var after = await files.ListAsync(ct);
        // Sorted listings are compared, which detects added or removed paths but not changed
        // contents.
        if (!before.Order().SequenceEqual(after.Order())) throw new IOException(UiText.CloudChanged);
    }

    /// <summary>
    /// Deletes every cloud file, but only when the listing equals the verified key set exactly and
    /// each file's current hash still matches its recorded value.
    /// </summary>
    public async Task RemoveCopiedCloudDataAsync(IReadOnlyDictionary<string, string> verifiedHashes, CancellationToken ct)
    {
        var current = await files.ListAsync(ct);
        if (!current.Order().SequenceEqual(verifiedHashes.Keys.Order())) throw new IOException(UiText.CloudChanged);
        foreach (var path in current)
            if (Hash(await files.ReadAsync(path, ct)) != verifiedHashes[path]) throw new IOException(UiText.CloudChanged);
        foreach (var path in current) await files.DeleteAsync(path, ct);
    }
}

/// <summary>The files of the cloud library folder, by relative path.</summary>
public interface ICloudLibraryFiles
{
    string Identity { get; }
    /// <summary>
    /// Paths use '/' separators relative to the library root, as the Library/... prefix filters in
    /// CloudLibrary expect.
    /// </summary>
    Task<IReadOnlyList<string>> ListAsync(CancellationToken ct);
    Task<byte[]> ReadAsync(string path, CancellationToken ct);
    Task WriteAsync(string path, byte[] data, CancellationToken ct);
    Task DeleteAsync(string path, CancellationToken ct);
}
