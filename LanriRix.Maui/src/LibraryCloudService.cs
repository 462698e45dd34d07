/*
 * Manages the cloud library's per-book reading-position and annotation files, stored under
 * Library/Positions and Library/Annotations with one JSON file per device. A generation counter
 * and a cancellation source are replaced together whenever settings change or a transition begins.
 * That cancels in-flight operations and lets them discard results computed under an older
 * generation. Concurrent position reads for the same generation and book share one task, and
 * position and annotation writes are serialized by one semaphore. Preferences hold the enabled
 * flag, identity, device id and per-identity merge flags.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

public static class LibraryCloudService
{
	/// <summary>
	/// Serializes access to library in GetAsync, which throws PlatformNotSupportedException while
	/// library is null.
	/// </summary>
	static readonly SemaphoreSlim gate = new(1);
	internal static bool CanPresentCachedCatalog { get; private set; } = true;
	static ICloudLibraryFiles? files;
	static CloudLibrary? library;
	/// <summary>
	/// Operations link their tokens to this source so that InvalidatePositions can cancel them all
	/// at once.
	/// </summary>
	static CancellationTokenSource positionLifetime = new();
	static readonly SemaphoreSlim positionWrites = new(1);
	static readonly object positionReadsGate = new();
	static long generation;
	/// <summary>
	/// Entries are removed when their task completes, so this holds only reads still in flight.
	/// </summary>
	static readonly Dictionary<(long Generation, string Book), Task<IReadOnlyList<ReadingPositionSyncRecord>>> positionReads = new();
	public static event Action? Changed;
	public static bool Supported => false;
	public static bool Enabled => Supported && Preferences.Get("icloud.library.enabled", false);
	public static string Identity => Preferences.Get("icloud.library.identity", "");
	public static bool Transitioning { get; private set; }
	public static long Generation => Interlocked.Read(ref generation);
	public static string CacheRoot => Path.Combine(FileSystem.CacheDirectory,"CloudBooks",Identity);
	public static async Task<CloudLibrary> GetAsync(CancellationToken ct=default)
	{
		await gate.WaitAsync(ct);
		try{if(library!=null)return library;throw new PlatformNotSupportedException(UiText.ICloudUnavailable);}finally{gate.Release();}
	}
	public static void BeginTransition()
	{Transitioning=true;InvalidatePositions();}
	public static void EndTransition()
	{Transitioning=false;Changed?.Invoke();}
	static void InvalidatePositions()
	{var old=positionLifetime;positionLifetime=new();old.Cancel();Interlocked.Increment(ref generation);}
	public static void SetEnabled(bool enabled,string identity)
	{CanPresentCachedCatalog=true;Preferences.Set("icloud.library.identity",identity);Preferences.Set("icloud.library.enabled",enabled);InvalidatePositions();Changed?.Invoke();}
	public static Task<IReadOnlyList<ReadingPositionSyncRecord>> ReadPositionsAsync(string book,CancellationToken ct)
	{
		(long Generation,string Book) key;Task<IReadOnlyList<ReadingPositionSyncRecord>> task;
		lock(positionReadsGate){
			// Including the generation means a read started before an invalidation is never handed
			// to callers after it.
			key=(Generation,book);
			if(!positionReads.TryGetValue(key,out task!)){
				var lifetime=positionLifetime.Token;
				// The shared task runs on the lifetime token rather than any caller's token,
				// because cancelling one caller must not cancel the read for the others.
				task=Task.Run(()=>ReadPositionsCoreAsync(book,lifetime),lifetime);
				positionReads.Add(key,task);
				_=task.ContinueWith(completed=>{
					if(completed.IsFaulted){PlaybackLog.WriteException("LibraryCloudService.position-read",completed.Exception,0,-1,null,"ReadPositionsAsync");}
					// The ReferenceEquals check keeps a finished task from removing a newer task
					// stored under the same key.
					lock(positionReadsGate){if(positionReads.TryGetValue(key,out var current)&&ReferenceEquals(current,completed))positionReads.Remove(key);}
				},TaskScheduler.Default);
			}
		}
		// The caller's token cancels only this caller's wait, not the shared read.
		return task.WaitAsync(ct);
	}
	static async Task<IReadOnlyList<ReadingPositionSyncRecord>> ReadPositionsCoreAsync(string book,CancellationToken ct)
	{
		if(!Enabled||Transitioning)return Array.Empty<ReadingPositionSyncRecord>();
		// The token is linked again with whatever lifetime source is current when the read
		// actually starts.
		using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,positionLifetime.Token);
		ct=linked.Token;
		var version=Generation;var cloud=await GetAsync(ct);var results=new List<ReadingPositionSyncRecord>();
		foreach(var path in (await cloud.AllFilesAsync(ct)).Where(p=>p.StartsWith("Library/Positions/"+CloudLibrary.SafeId(book)+"/",StringComparison.Ordinal)&&p.EndsWith(".json",StringComparison.Ordinal))){
			var record=ReadingPositionSyncCoordinator.Deserialize(Encoding.UTF8.GetString(await cloud.ReadSupportAsync(path,ct)));
			// Only records whose SyncBookId matches the requested book are kept.
			if(record.SyncBookId==book)results.Add(record);
		}
		// If the service was disabled, entered a transition or changed generation during the read,
		// an empty list is returned instead of stale records.
		return Enabled&&!Transitioning&&version==Generation?results:new List<ReadingPositionSyncRecord>();
	}
	public static async Task WritePositionAsync(ReadingPositionSyncRecord record,CancellationToken ct)
	{
		var timer=Stopwatch.StartNew();var operation=Guid.NewGuid().ToString("N");
		if(!Enabled||Transitioning){Trace("skipped","disabled-or-transitioning");return;}
		Trace("begin");
		try{
			// The generation is captured before queueing on the semaphore, so an invalidation
			// while waiting makes the check below skip the write.
			using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,positionLifetime.Token);ct=linked.Token;var version=Generation;
			await positionWrites.WaitAsync(ct);
			try{
				await GetAsync(ct);
				if(!Enabled||Transitioning||version!=Generation){Trace("skipped","generation-or-availability-changed");return;}
				// The path is keyed by book and device, so each device overwrites only its own
				// record.
				await files!.WriteAsync($"Library/Positions/{CloudLibrary.SafeId(record.SyncBookId)}/{CloudLibrary.SafeId(record.DeviceId)}.json",Encoding.UTF8.GetBytes(ReadingPositionSyncCoordinator.Serialize(record)),ct);
				Trace("complete");
			}finally{positionWrites.Release();}
		}catch(Exception error){PlaybackLog.WriteException("LibraryCloudService.caught",error,0,-1,null,"WritePositionAsync");Trace("failed",error.GetType().Name);throw;}
		void Trace(string phase,string reason="none")=>PlaybackLog.WriteDeferred("position.cloud.write."+phase,0,record.GlobalParagraphIndex,null,
			$"operation={operation};syncBook={record.SyncBookId};sentence={record.SentenceIndex?.ToString() ?? "none"};revision={record.Revision};"+
			$"recordTime={record.Timestamp:O};kind={record.EventKind};durationMs={timer.ElapsedMilliseconds};reason={reason}");
	}
	public static async Task WriteAnnotationAsync(string book,string device,byte[] data,long expectedGeneration,CancellationToken ct)
	{
		using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,positionLifetime.Token);
		await positionWrites.WaitAsync(linked.Token);
		try
		{
			var cloud=await GetAsync(linked.Token);
			// Unlike position writes, a changed generation or availability throws instead of
			// skipping silently.
			if(!Enabled||Transitioning||expectedGeneration!=Generation)throw new IOException(UiText.CloudChanged);
			// The write is refused when the book is no longer in the cloud library listing.
			if(!(await cloud.ListAsync(linked.Token)).Any(b=>b.Id==book))throw new IOException(UiText.BookNoLongerCloud);
			await files!.WriteAsync($"Library/Annotations/{CloudLibrary.SafeId(book)}/{CloudLibrary.SafeId(device)}.json",data,linked.Token);
		}
		finally{positionWrites.Release();}
	}
	public static async Task PublishBootstrapAsync(BookContent book,CancellationToken ct = default)
	{
		if(LibraryStore.IsBundledBook(book.Id))return;
		// The sync id comes from the book's non-blank paragraphs, so it does not depend on
		// book.Id.
		var syncId=ReadingPositionSyncCoordinator.StableBookId(book.Chapters.SelectMany(c=>c.Paragraphs).Where(p=>!string.IsNullOrWhiteSpace(p)));
		// The device id is generated once and persisted for all later records.
		var device=Preferences.Get("reading-position-sync.device-id","");if(string.IsNullOrEmpty(device)){device=Guid.NewGuid().ToString("N");Preferences.Set("reading-position-sync.device-id",device);}
		var progress=Preferences.Get("reading-progress."+book.Id,0);
		var total=book.Chapters.SelectMany(chapter=>chapter.Paragraphs).Count(text=>!string.IsNullOrWhiteSpace(text));
		var estimate=LibraryReadingProgress.EstimateSaved(book,progress);
		var record=new ReadingPositionSyncRecord(
			ReadingPositionSyncRecord.CurrentSchemaVersion,syncId,device,progress,ReadingPositionEventKind.Migration,0,DateTimeOffset.UtcNow,
			ReaderSettings.ReadingSentence(book.Id,progress),LibraryReadingProgress.Percent(progress,total),
			Math.Ceiling(estimate.Remaining.TotalSeconds),estimate.IsProvisional);
		var path=$"Library/Positions/{syncId}/{device}.json";
		// An existing record for this book and device is never overwritten by the migration
		// record.
		if((await files!.ListAsync(ct)).Contains(path))return;
		await files.WriteAsync(path,Encoding.UTF8.GetBytes(ReadingPositionSyncCoordinator.Serialize(record)),ct);
	}
	/// <summary>
	/// Merge flags are keyed by identity and sync id, so a different identity needs each book
	/// merged again.
	/// </summary>
	public static bool NeedsInitialPosition(string syncId)=>Enabled&&!Preferences.Get("icloud.merged."+Identity+"."+syncId,false);
	public static void MarkPositionMerged(string syncId)=>Preferences.Set("icloud.merged."+Identity+"."+syncId,true);
}
public sealed record LibraryDeletionResult(IReadOnlyList<string> Deleted,IReadOnlyList<string> Failed);
public readonly record struct LibraryReadingProgressSummary(string Text);
