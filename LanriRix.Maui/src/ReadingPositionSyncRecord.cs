namespace LanriRix.Maui;

/// <summary>A global paragraph position shared by Android and native Windows.</summary>
public sealed record ReadingPositionSyncRecord(
    int SchemaVersion,
    string SyncBookId,
    string DeviceId,
    int GlobalParagraphIndex,
    ReadingPositionEventKind EventKind,
    long Revision,
    DateTimeOffset Timestamp,
    int? SentenceIndex = null,
    int? ProgressPercent = null,
    double? RemainingSeconds = null,
    bool RemainingTimeProvisional = true)
{
    /// <summary>
    /// The layout version for the fields above; compare it with a record's SchemaVersion before
    /// reading its fields.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// What produced a position record: a reader's own action, a migration of older local progress,
/// or a mark of progress without reading.
/// </summary>
public enum ReadingPositionEventKind
{
    ReadingAction,
    Migration,
    ProgressMark,
}
