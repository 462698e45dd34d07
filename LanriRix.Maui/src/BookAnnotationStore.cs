/*
 * Keeps a book's bookmarks and notes in a per-account JSON file on the device and, when cloud sync
 * applies, merges them with the copies in the cloud library. Instance methods take one static
 * semaphore, rebuild the in-memory Document by merging the shown, saved and remote copies, write
 * the local file, then upload this device's own file. The constructor records the cloud state at
 * creation, and RequireSession rejects work once that state has changed. The static helpers use
 * the same semaphore to move annotations between the "local" scope and a cloud account when the
 * library is published or restored.
 */
using System.Text;
using System.Text.Json;

namespace LanriRix.Maui;

public sealed class BookAnnotationStore
{
    /// <summary>
    /// One semaphore shared by every instance and by the static helpers, so only one annotation
    /// read, merge or write runs in the process at a time.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1);
    readonly string bookId;
	readonly bool cloudEnabled;
	readonly string identity;
	readonly long generation;
    public BookAnnotationDocument Document { get; private set; }
    public bool SyncPending { get; private set; }
    readonly string device;

    /// <summary>
    /// Captures whether cloud sync applies to this book, the account and the generation;
    /// RequireSession later compares them with the live service state. Bundled books always use the
    /// "local" scope.
    /// </summary>
    public BookAnnotationStore(string bookId)
    {
        this.bookId = CloudLibrary.SafeId(bookId);
		cloudEnabled = LibraryCloudService.Enabled && !LibraryStore.IsBundledBook(bookId);
		identity = cloudEnabled ? LibraryCloudService.Identity : "local";
		generation = LibraryCloudService.Generation;
        // The device id comes from the reading-position sync preference and is created once. It
        // names this device's annotation file in the cloud and is passed to Save and Delete.
        device = Preferences.Get("reading-position-sync.device-id", "");
        if (string.IsNullOrEmpty(device))
        {
            device = Guid.NewGuid().ToString("N");
            Preferences.Set("reading-position-sync.device-id", device);
        }
        Document = BookAnnotationDocument.Empty(bookId);
    }

    /// <summary>
    /// The scope is hashed into a directory name, so "local" and each cloud account keep separate
    /// files for the same book.
    /// </summary>
    static string LocalPath(string scope, string book) => Path.Combine(FileSystem.AppDataDirectory, "Annotations", CloudLibrary.Hash(Encoding.UTF8.GetBytes(scope)), CloudLibrary.SafeId(book) + ".json");

	static async Task<BookAnnotationDocument> ReadLocal(string scope, string book, CancellationToken ct)
    {
		var path = LocalPath(scope, book);
        return File.Exists(path)
			? BookAnnotations.Deserialize(await File.ReadAllBytesAsync(path, ct), book)
            : BookAnnotationDocument.Empty(book);
    }

	static async Task WriteLocal(string scope, BookAnnotationDocument document, CancellationToken ct)
    {
		var path = LocalPath(scope, document.BookId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temporary file and then moving it over the target means a
        // failed write leaves the previous file intact. After a successful move the finally block
        // has nothing left to delete.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporary, BookAnnotations.Serialize(document), ct);
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

	
	/// <summary>
	/// Throws while the cloud service is switching, after its generation changes, or, for a
	/// cloud-enabled store, once cloud is turned off or the account differs. Inside Sync this
	/// IOException is caught and only marks the sync as pending.
	/// </summary>
	void RequireSession()
	{
		if (LibraryCloudService.Transitioning || generation != LibraryCloudService.Generation ||
		    cloudEnabled && (!LibraryCloudService.Enabled || identity != LibraryCloudService.Identity))
		{
			PlaybackLog.WriteDeferred("book.annotations.session.invalid", 0, -1, null,
				$"transitioning={LibraryCloudService.Transitioning};generationChanged={generation != LibraryCloudService.Generation};cloudDisabled={cloudEnabled && !LibraryCloudService.Enabled};identityChanged={cloudEnabled && identity != LibraryCloudService.Identity}");
			throw new IOException(UiText.CloudChanged);
		}
	}
	
    public async Task RefreshAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
			RequireSession();
			// The shown Document is merged with the file so that entries held only in memory are
			// not dropped.
			var shown = Document;
			var local = await ReadLocal(identity, bookId, ct);
			Document = BookAnnotations.Merge(bookId, [shown, local]);
            PlaybackLog.WriteDeferred("book.annotations.refresh.begin", 0, -1, null,
                $"bookKey={CloudLibrary.Hash(Encoding.UTF8.GetBytes(bookId))};cloud={cloudEnabled};localEntries={Document.Entries.Count}");
			await Sync(ct);
			PlaybackLog.WriteDeferred("book.annotations.refresh.end", 0, -1, null,
				$"bookKey={CloudLibrary.Hash(Encoding.UTF8.GetBytes(bookId))};entries={Document.Entries.Count};bookmarks={Document.Entries.Count(e=>!e.Deleted&&e.Kind==BookAnnotationKind.Bookmark)};notes={Document.Entries.Count(e=>!e.Deleted&&e.Kind==BookAnnotationKind.Note)};pending={SyncPending}");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The change is built from the caller's observed document, while DeleteAsync builds it from
    /// the current Document.
    /// </summary>
    public async Task SaveAsync(BookAnnotationKind kind, string text, BookTextAnchor anchor, string? id, BookAnnotationDocument observed, CancellationToken ct)
		=> await ChangeAsync(BookAnnotations.Save(observed, device, kind, text, anchor, id), ct);

    public async Task DeleteAsync(string id, CancellationToken ct) => await ChangeAsync(BookAnnotations.Delete(Document, id, device), ct);

    async Task ChangeAsync(BookAnnotationDocument change, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
			RequireSession();
			var observed = Document;
			var saved = await ReadLocal(identity, bookId, ct);
			// Merging the current Document, the change and the file again picks up anything
			// another instance wrote since this one last loaded.
			var merged = BookAnnotations.Merge(bookId, [observed, change, saved]);
			// The local file is written before the cloud step, so the change is kept even when the
			// sync is deferred.
			await WriteLocal(identity, merged, ct);
            Document = merged;
            await Sync(ct);
        }
        finally { gate.Release(); }
    }

    async Task Sync(CancellationToken ct)
    {
        // The flag is reset on every call, so it reflects only the latest attempt.
        SyncPending = false;
        if (!cloudEnabled) return;
        try
        {
            // The 30-second limit is linked to the caller's token. A timeout surfaces as
            // OperationCanceledException and is deferred, while cancellation by the caller is
            // rethrown.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			timeout.CancelAfter(TimeSpan.FromSeconds(30));
			var token = timeout.Token;
            var cloud = await LibraryCloudService.GetAsync(token);
            var remote = await cloud.ReadAnnotationsAsync(bookId, token);
			// This is checked again after the awaits because the account may have switched during
			// the network reads.
			RequireSession();
            Document = BookAnnotations.Merge(bookId, [Document, remote]);
            await WriteLocal(identity, Document, token);
            // With no entries, nothing is uploaded for this device.
            if (Document.Entries.Count > 0)
            {
                var data = BookAnnotations.Serialize(Document);
				var path = $"Library/Annotations/{bookId}/{device}.json";
				byte[]? published = null;
				// This device's published file is read back, and the upload runs only when it is
				// missing or its bytes differ from the new serialization.
				if ((await cloud.AllFilesAsync(token)).Contains(path))
				{
					try { published = await cloud.ReadSupportAsync(path, token); }
					catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
					{ token.ThrowIfCancellationRequested(); }
				}
				if (published is null || !published.SequenceEqual(data))
                    await LibraryCloudService.WriteAnnotationAsync(bookId, device, data, generation, token);
            }
			RequireSession();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            // Only the caller's own cancellation propagates. Timeouts, I/O, auth and JSON failures
            // leave SyncPending set for a later retry.
            if (ct.IsCancellationRequested) throw;
            SyncPending = true;
            PlaybackLog.WriteDeferred("book.annotations.sync.deferred", 0, -1, ex.GetType().FullName, ExceptionDiagnostic.Describe(ex));
        }
    }

    /// <summary>
    /// Combines the device-only "local" file, the file staged under the target account and the
    /// cloud copy, and uploads the result as this device's file.
    /// </summary>
    internal static async Task PublishLocalAsync(string book, CloudLibrary cloud, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
			var local = await ReadLocal("local", book, ct);
			var staged = await ReadLocal(cloud.Identity, book, ct);
			var remote = await cloud.ReadAnnotationsAsync(book, ct);
			var merged = BookAnnotations.Merge(book, [local, staged, remote]);
            if (merged.Entries.Count == 0) return;
            var device = Preferences.Get("reading-position-sync.device-id", "");
            if (device.Length == 0) { device = Guid.NewGuid().ToString("N"); Preferences.Set("reading-position-sync.device-id", device); }
			await cloud.WriteSupportAsync($"Library/Annotations/{CloudLibrary.SafeId(book)}/{CloudLibrary.SafeId(device)}.json", BookAnnotations.Serialize(merged), ct);
			// Reads the annotations back and requires that merging in the uploaded set changes
			// nothing. Otherwise the cloud did not take the upload and the method throws before
			// the account's local file is overwritten.
			var verified = await cloud.ReadAnnotationsAsync(book, ct);
			if (!BookAnnotations.Serialize(BookAnnotations.Merge(book, [verified, merged])).SequenceEqual(BookAnnotations.Serialize(verified)))
				throw new IOException(UiText.CloudChanged);
			await WriteLocal(cloud.Identity, merged, ct);
        }
        finally { gate.Release(); }
    }

	internal static async Task RetryLibraryAsync(IReadOnlyList<CloudBook> books, CancellationToken ct)
	{
		var scope = LibraryCloudService.Identity;
		// Only books that already have a file under the current account are refreshed. Each
		// refresh runs a new sync, which retries any deferred upload.
		foreach (var book in books.Where(b => File.Exists(LocalPath(scope, b.Id))))
		{
			ct.ThrowIfCancellationRequested();
			await new BookAnnotationStore(book.Id).RefreshAsync(ct);
		}
	}
	internal static void RemoveLocalAfterPublish(string book) => Remove(book, "local");

	/// <summary>
	/// Merges the account's local file with every per-device JSON file in the staging folder into
	/// the "local" scope. The staging folder is deleted only after that write succeeds.
	/// </summary>
	internal static async Task RestoreLocalAsync(CloudBook book, string staging, string cloudIdentity, CancellationToken ct)
	{
		await gate.WaitAsync(ct);
		try
		{
			var directory = Path.Combine(staging, "CloudSupport", "Library", "Annotations", book.Id);
			var merged = new List<BookAnnotationDocument> { await ReadLocal(cloudIdentity, book.Id, ct) };
			if (Directory.Exists(directory))
				foreach (var file in Directory.GetFiles(directory, "*.json"))
					merged.Add(BookAnnotations.Deserialize(await File.ReadAllBytesAsync(file, ct), book.Id));
			await WriteLocal("local", BookAnnotations.Merge(book.Id, merged.ToArray()), ct);
			if (Directory.Exists(directory))
				Directory.Delete(directory, true);
		}
		finally { gate.Release(); }
	}
	
	internal static void Remove(string book, string? scope = null)
	{
		// With no scope given, the current cloud account is used when cloud is enabled, otherwise
		// "local".
		var path = LocalPath(scope ?? (LibraryCloudService.Enabled ? LibraryCloudService.Identity : "local"), book);
		if (File.Exists(path)) File.Delete(path);
	}
}
