namespace LanriRix.Maui;

/// <summary>Identifies one pending saved-position restore.</summary>
/// <param name="Version">Monotonic version for <see cref="ReaderRestorePresentation.Request"/> generation. A restore is presented only when data is ready, layout has completed, and the version still matches.</param>
/// <param name="ParagraphIndex">Saved paragraph index to navigate once presented.</param>
public readonly record struct ReaderRestoreRequest(long Version, int ParagraphIndex);

/// <summary>Coordinates resumed reading position until initial layout has completed.</summary>
public sealed class ReaderRestorePresentation {
	private long version;
	private ReaderRestoreRequest? pending;
	/// <summary>
	/// -1 means nothing is reserved; versions start at 1.
	/// </summary>
	private long reservedVersion = -1;
	private bool dataSourceReady;
	private bool layoutCompleted;

	public bool HasPending => pending.HasValue;

	public ReaderRestoreRequest Request(int paragraphIndex) {
		pending = new(++version, paragraphIndex);
		reservedVersion = -1;
		return pending.Value;
	}

	public void Cancel() {
		++version;
		pending = null;
		reservedVersion = -1;
	}

	public void MarkDataSourceReady() => dataSourceReady = true;

	public bool MarkLayoutCompleted() {
		// Only the first call returns true.
		if (layoutCompleted)
			return false;

		layoutCompleted = true;
		return true;
	}

	public bool TryReserve(out ReaderRestoreRequest request) {
		// Each version can be reserved only once; repeat calls return false until a new Request.
		if (!dataSourceReady || !layoutCompleted || pending is not { } current || reservedVersion == current.Version) {
			request = default;
			return false;
		}

		reservedVersion = current.Version;
		request = current;
		return true;
	}

	public bool TryPresent(ReaderRestoreRequest request) {
		// A Request or Cancel after reservation replaces pending and clears reservedVersion, so
		// the stale reservation fails here.
		if (pending != request || reservedVersion != request.Version)
			return false;

		pending = null;
		reservedVersion = -1;
		return true;
	}
}
