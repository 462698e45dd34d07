/*
 * Tracks this device's reading position for one book as revisioned records, uploads them through a
 * cloud store and picks which stored position to jump to when a book opens. Reading actions and
 * progress refreshes replace the local record and mark it dirty. FlushDirtyAsync writes the record
 * and clears the flag only if nothing replaced it during the write. TryReadRemoteAsync runs only
 * while the reader is idle and no non-migration record is pending, and it gives up if activity or
 * the local record changed while it awaited. The store class skips all cloud traffic for bundled
 * books.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanriRix.Maui;

public sealed class ReadingPositionSyncCoordinator
{
	/// <summary>
	/// Stored records use camelCase property names and camelCase enum strings, so Serialize and
	/// Deserialize must share these options.
	/// </summary>
	static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } };
	readonly IReadingPositionCloudStore cloud;
	readonly string deviceId;
	/// <summary>
	/// Grows with every new local record, so later records from this device outrank earlier ones
	/// when timestamps tie.
	/// </summary>
	long revision;
	/// <summary>
	/// This device's latest record, pending upload while IsDirty is set.
	/// </summary>
	ReadingPositionSyncRecord? local;
	/// <summary>
	/// The record chosen by the last remote read, cleared at the start of each read.
	/// </summary>
	ReadingPositionSyncRecord? resolved;
	readonly int? paragraphCount;
	readonly Func<int, ReadingTimeEstimate>? timeEstimate;
	public bool IsDirty { get; private set; }
	public bool PreferFurthestInitialPosition { get; set; }
	public bool RemoteReadCompleted { get; private set; }
	public ReadingPositionSyncCoordinator(IReadingPositionCloudStore cloud, string deviceId, long revision = 0, int? paragraphCount = null, Func<int, ReadingTimeEstimate>? timeEstimate = null)
	{ this.cloud = cloud; this.deviceId = deviceId; this.revision = revision; this.paragraphCount = paragraphCount; this.timeEstimate = timeEstimate; }
	/// <summary>
	/// Hashes each paragraph as a 4-byte length prefix followed by its UTF-8 bytes, so ["ab","c"]
	/// and ["a","bc"] give different ids. A null paragraph hashes like an empty one. The result is
	/// 64 lowercase hex characters.
	/// </summary>
	public static string StableBookId(IEnumerable<string> paragraphs)
	{ using var sha = SHA256.Create(); foreach (var p in paragraphs) { var b = Encoding.UTF8.GetBytes(p ?? string.Empty); sha.TransformBlock(BitConverter.GetBytes(b.Length), 0, 4, null, 0); sha.TransformBlock(b, 0, b.Length, null, 0); } sha.TransformFinalBlock([], 0, 0);
		return Convert.ToHexString(sha.Hash!).ToLowerInvariant(); }
	/// <summary>
	/// Without earlier local progress there is nothing to migrate. The record is a Migration, so a
	/// later remote read may still override it.
	/// </summary>
	public void RestoreLocal(string syncBookId, int paragraph, bool hasExistingLocalProgress, int? sentenceIndex = null)
	{ if (!hasExistingLocalProgress) return; local = new(ReadingPositionSyncRecord.CurrentSchemaVersion, syncBookId, deviceId, Math.Max(0,paragraph), ReadingPositionEventKind.Migration, ++revision, DateTimeOffset.UtcNow, sentenceIndex, Percentage(paragraph), null, true); local = WithTime(local); IsDirty = true; }
	public void ReportAction(string syncBookId, int paragraph, int? sentenceIndex = null)
	{ local = new(ReadingPositionSyncRecord.CurrentSchemaVersion,syncBookId,deviceId,Math.Max(0,paragraph),ReadingPositionEventKind.ReadingAction,++revision,DateTimeOffset.UtcNow,sentenceIndex,Percentage(paragraph),null,true); local = WithTime(local); IsDirty = true; }
	int? Percentage(int paragraph) => paragraphCount is int count ? LibraryReadingProgress.Percent(paragraph, count) : null;
	/// <summary>
	/// Remaining time is rounded up to whole seconds, so 90.2 s is stored as 91.
	/// </summary>
	ReadingPositionSyncRecord WithTime(ReadingPositionSyncRecord record)
	{ if (timeEstimate is null) return record; var estimate = timeEstimate(record.GlobalParagraphIndex);
		return record with { RemainingSeconds = Math.Ceiling(estimate.Remaining.TotalSeconds), RemainingTimeProvisional = estimate.IsProvisional }; }
	/// <summary>
	/// Uses a pending local reading action first, then the remotely resolved record, then any local
	/// record. Without a paragraph count there is no percentage, so nothing changes.
	/// </summary>
	public void RefreshProgressSummary(string syncBookId, int paragraph, int? sentenceIndex)
	{ var current = IsDirty && local?.EventKind == ReadingPositionEventKind.ReadingAction ? local : resolved ?? local;
		var percent = Percentage(current?.GlobalParagraphIndex ?? paragraph); if (percent is null) return;
		var updated = WithTime(current ?? new ReadingPositionSyncRecord(ReadingPositionSyncRecord.CurrentSchemaVersion, syncBookId, deviceId, paragraph, ReadingPositionEventKind.Migration, revision, DateTimeOffset.UtcNow, sentenceIndex, percent, null, true));
		// Skips the write when percent and remaining time are unchanged, which avoids a needless
		// upload.
		if (current is not null && current.ProgressPercent == percent && current.RemainingSeconds == updated.RemainingSeconds && current.RemainingTimeProvisional == updated.RemainingTimeProvisional) return;
		// The record is re-stamped with this device's id so WriteOwnAsync accepts it. Its revision
		// is raised past the source's: a resolved remote record at revision 7 with a local counter
		// at 3 yields revision 8.
		revision = Math.Max(revision, current?.Revision ?? 0);
		local = updated with { DeviceId = deviceId, Revision = ++revision, ProgressPercent = percent }; IsDirty = true; }
	/// <summary>
	/// Prefers the newest reading action, ordered by timestamp, then revision, then device id. If
	/// there is none, it takes the furthest position, treating a missing sentence as -1. An empty
	/// input gives null.
	/// </summary>
	public static ReadingPositionSyncRecord? LibraryPosition(IEnumerable<ReadingPositionSyncRecord> records)
	{ var all = records.Where(r => r.SchemaVersion == ReadingPositionSyncRecord.CurrentSchemaVersion).ToArray();
		return all.Where(r=>r.EventKind==ReadingPositionEventKind.ReadingAction).OrderBy(r=>r.Timestamp).ThenBy(r=>r.Revision).ThenBy(r=>r.DeviceId,StringComparer.Ordinal).LastOrDefault()
			?? all.OrderBy(r=>r.GlobalParagraphIndex).ThenBy(r=>r.SentenceIndex??-1).LastOrDefault(); }
	/// <summary>
	/// Each activation bumps activityRevision, which lets TryReadRemoteAsync see activity that
	/// started and ended during its await.
	/// </summary>
	public bool IsReaderActive { get { return isReaderActive; } set { isReaderActive = value; if (value) activityRevision++; } }
	bool isReaderActive; long activityRevision;
	public int? RemoteSentenceIndex { get; private set; }
	/// <summary>
	/// Snapshotting lets a record that replaced local during the write stay dirty for the next
	/// flush. A failed write leaves IsDirty set.
	/// </summary>
	public async Task FlushDirtyAsync(CancellationToken cancellationToken = default)
	{ if (!IsDirty || local is null) return; var snapshot = local; await cloud.WriteOwnAsync(snapshot, cancellationToken); if (ReferenceEquals(local, snapshot)) IsDirty = false; }
	/// <summary>
	/// A null result means the caller keeps its current position. A number is the paragraph to jump
	/// to, with RemoteSentenceIndex holding its sentence.
	/// </summary>
	public async Task<int?> TryReadRemoteAsync(string syncBookId, CancellationToken cancellationToken = default)
	{ RemoteSentenceIndex = null; RemoteReadCompleted = false; resolved = null;
		if (IsReaderActive || IsDirty && local?.EventKind != ReadingPositionEventKind.Migration) { TraceRestore(syncBookId, "skip-active-or-dirty", local); return null; }
		var observedActivity = activityRevision; var observedLocal = local;
		// WaitAsync lets cancellation abandon a store read even if the store ignores the token.
		var all = (await cloud.ReadAsync(syncBookId, cancellationToken).WaitAsync(cancellationToken)).Where(r => r.SchemaVersion==ReadingPositionSyncRecord.CurrentSchemaVersion && r.SyncBookId==syncBookId).ToArray();
		cancellationToken.ThrowIfCancellationRequested();
		if (IsReaderActive || activityRevision != observedActivity || !ReferenceEquals(local, observedLocal)) { TraceRestore(syncBookId, "skip-local-changed-during-read", local); return null; }
		RemoteReadCompleted = true;
		if (PreferFurthestInitialPosition)
		{ var furthest=(local is null?all:all.Append(local).ToArray()).OrderBy(r=>r.GlobalParagraphIndex).ThenBy(r=>r.SentenceIndex??-1).LastOrDefault();
			if(furthest is null) return null;
			// A losing migration record is no longer uploaded, because the remote position
			// supersedes it.
			if(local?.EventKind==ReadingPositionEventKind.Migration && !ReferenceEquals(furthest, local)) IsDirty=false;
			TraceRestore(syncBookId, "furthest-initial", furthest); resolved=furthest; RemoteSentenceIndex=furthest.SentenceIndex; return furthest.GlobalParagraphIndex; }
		var actions=all.Where(r=>r.EventKind==ReadingPositionEventKind.ReadingAction).OrderBy(r=>r.Timestamp).ThenBy(r=>r.Revision).ThenBy(r=>r.DeviceId,StringComparer.Ordinal).ToArray();
		// The latest reading action from any device wins.
		if(actions.Length>0){ if(local?.EventKind==ReadingPositionEventKind.Migration) IsDirty=false; resolved=actions[^1];
			TraceRestore(syncBookId, actions[^1].DeviceId==deviceId?"keep-local-own-device-record":"apply-remote-action", actions[^1]);
			// When the winning action is this device's own, the reader already holds that
			// position, so nothing is returned.
			if(actions[^1].DeviceId==deviceId) return null; RemoteSentenceIndex=actions[^1].SentenceIndex; return actions[^1].GlobalParagraphIndex; }
		// With no reading actions, the furthest position among remote records and local wins.
		var winner=(local is null?all:all.Append(local).ToArray()).OrderBy(r=>r.GlobalParagraphIndex).ThenBy(r=>r.SentenceIndex??-1).LastOrDefault();
		if(winner is not null){ if(local?.EventKind==ReadingPositionEventKind.Migration && !ReferenceEquals(winner, local)) IsDirty=false; TraceRestore(syncBookId, "apply-bootstrap", winner); resolved=winner; RemoteSentenceIndex=winner.SentenceIndex; return winner.GlobalParagraphIndex; }
		return null;
	}
	/// <summary>
	/// Logs paragraph -1 when there is no candidate.
	/// </summary>
	void TraceRestore(string book, string decision, ReadingPositionSyncRecord? candidate) =>
		PlaybackLog.WriteDeferred("position.cloud.restore.decision", 0, candidate?.GlobalParagraphIndex ?? -1, null,
			$"syncBook={book};decision={decision};sentence={candidate?.SentenceIndex?.ToString() ?? "none"};revision={candidate?.Revision};recordTime={candidate?.Timestamp:O};ownDevice={candidate?.DeviceId == deviceId};localParagraph={local?.GlobalParagraphIndex};localSentence={local?.SentenceIndex?.ToString() ?? "none"}");
	public static string Serialize(ReadingPositionSyncRecord record)=>JsonSerializer.Serialize(record,JsonOptions);
	/// <summary>
	/// JSON that is the literal null throws instead of returning a null record.
	/// </summary>
	public static ReadingPositionSyncRecord Deserialize(string json)=>JsonSerializer.Deserialize<ReadingPositionSyncRecord>(json,JsonOptions)??throw new InvalidDataException("Invalid reading position record.");
}

public sealed class ICloudDriveReadingPositionStore(string deviceId, string? localBookId = null) : IReadingPositionCloudStore
{
	const string ContainerId = "iCloud.com.example.reader";
	readonly string deviceId=deviceId;
	/// <summary>
	/// Bundled books never touch the cloud: reads return nothing and writes do nothing.
	/// </summary>
	readonly bool localOnly=localBookId!=null && LibraryStore.IsBundledBook(localBookId);
	public Task<IReadOnlyList<ReadingPositionSyncRecord>> ReadAsync(string syncBookId, CancellationToken cancellationToken=default) =>
		localOnly ? Task.FromResult<IReadOnlyList<ReadingPositionSyncRecord>>([]) : LibraryCloudService.ReadPositionsAsync(syncBookId, cancellationToken);
	/// <summary>
	/// The device-id check throws at the call rather than returning a faulted task, since the
	/// method is not async.
	/// </summary>
	public Task WriteOwnAsync(ReadingPositionSyncRecord record, CancellationToken cancellationToken=default) =>
		localOnly ? Task.CompletedTask : record.DeviceId!=deviceId ? throw new InvalidOperationException("A device may write only its own iCloud document.") :
		LibraryCloudService.WritePositionAsync(record, cancellationToken);

}

/// <summary>
/// ReadAsync returns every device's records for a book. WriteOwnAsync writes only the calling
/// device's record.
/// </summary>
public interface IReadingPositionCloudStore
{
	Task<IReadOnlyList<ReadingPositionSyncRecord>> ReadAsync(string syncBookId, CancellationToken cancellationToken = default);
	Task WriteOwnAsync(ReadingPositionSyncRecord record, CancellationToken cancellationToken = default);
}
