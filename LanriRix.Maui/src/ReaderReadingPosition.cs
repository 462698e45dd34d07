/*
 * Tracks the reader's current paragraph and sentence for one document, and turns each change into
 * a numbered transition that says whether to select it, scroll to it or start playback. A playback
 * token pairs a session id with a paragraph. Moving, restoring or clearing the position moves to a
 * new session, so tokens handed out earlier fail IsCurrent. A scroll passes from pending to
 * reserved to presented, and can be reserved only once both the data source and the layout are
 * marked ready. expectedProgrammaticSelection records the selection this class last pushed, so
 * callers can tell it apart from a selection the user made.
 */
namespace LanriRix.Maui;

public sealed class ReaderReadingPosition(int paragraphCount)
{
    /// <summary>
    /// A token of (-1, -1) means there is no token; hasToken is what the checks actually read.
    /// </summary>
    PlaybackToken token = new(-1, -1);
    long sessionId;
    long version;
    bool hasToken;
    bool pcmTextProgress;
    int? selectedIndex;
    int? expectedProgrammaticSelection;
    bool dataSourceReady;
    bool layoutReady;
    ReaderPositionScrollRequest? pendingScroll;
    /// <summary>
    /// -1 means no version is reserved or presented; real versions start at 1 because Emit
    /// increments version before using it.
    /// </summary>
    long reservedScrollVersion = -1;
    long presentedScrollVersion = -1;

    public int ParagraphIndex { get; private set; }
    public int? SentenceIndex { get; private set; }

    public bool SetSentence(PlaybackToken current, int index)
    {
        // Rejects stale tokens, negative indexes and the current value, so a true return always
        // means the sentence changed.
        if (!IsCurrent(current) || index < 0 || SentenceIndex == index) return false;
        SentenceIndex = index;
        return true;
    }

    public void RestoreSentence(string text, int? index)
        => SentenceIndex = ReadingSentences.ValidIndex(text, index);

    public PlaybackToken Token => token;
    public bool HasToken => hasToken;
    public void SetPcmTextProgress(bool enabled) => pcmTextProgress = enabled;

    public bool TryFollowPcmText(PlaybackToken current, out ReaderPositionTransition transition)
    {
        transition = default;
        // PCM text may only move forward within the same session and inside the document. For
        // example, at paragraph 3 a token for paragraph 3 or 2 is ignored. Only the session is
        // compared, not the whole token.
        if (!pcmTextProgress || !hasToken || current.SessionId != token.SessionId ||
            current.ParagraphIndex <= ParagraphIndex || current.ParagraphIndex >= paragraphCount)
            return false;
        ParagraphIndex = current.ParagraphIndex; SentenceIndex = null; token = current;
        transition = Emit(ReaderPositionCause.PcmText, select: true, scroll: false, startPlayback: false);
        return true;
    }
    public int? SelectedIndex => selectedIndex;

    public ReaderPositionTransition Restore(int paragraphIndex)
    {
        // Dropping the token makes any playback token still in flight fail IsCurrent after the
        // restore.
        InvalidateToken();
        ParagraphIndex = Clamp(paragraphIndex);
        SentenceIndex = null;
        return Emit(ReaderPositionCause.Restore, select: false, scroll: true, startPlayback: false);
    }

    public PlaybackToken Prepare()
    {
        // Keeps the existing token while it still points at the current paragraph, so repeated
        // calls return equal tokens.
        if (!hasToken || token.ParagraphIndex != ParagraphIndex)
        {
            token = new PlaybackToken(sessionId, ParagraphIndex);
            hasToken = true;
        }
        return token;
    }

    public ReaderPositionTransition StartPlayback()
    {
        Prepare();
        return Emit(ReaderPositionCause.Play, select: true, scroll: true, startPlayback: true);
    }

    public ReaderPositionTransition ReassertPlaybackPresentation()
        => Emit(ReaderPositionCause.Play, select: true, scroll: true, startPlayback: false);

    /// <summary>
    /// With onlyWhileCurrent, playback goes on at the new paragraph only if this position held the
    /// playing token, so a release after another owner's playback does not start reading here.
    /// </summary>
    public ReaderPositionTransition MoveTo(int paragraphIndex, ReaderPositionCause cause, bool startPlayback = false,
        bool scroll = true, bool? select = null, bool onlyWhileCurrent = false)
    {
        // This is checked before InvalidateToken because that call clears hasToken.
        if (onlyWhileCurrent && !hasToken) startPlayback = false;
        InvalidateToken();
        ParagraphIndex = Clamp(paragraphIndex);
        SentenceIndex = null;
        if (startPlayback) Prepare();
        // When select is not given, it defaults to true when playback starts and to false
        // otherwise.
        return startPlayback
            ? Emit(cause, select ?? true, scroll, startPlayback: true)
            : Emit(cause, select ?? false, scroll, startPlayback: false);
    }

    public ReaderPositionTransition MoveToSearchResult(int paragraphIndex, string text, int offset, bool startPlayback = false)
    {
        var transition = MoveTo(paragraphIndex, ReaderPositionCause.Navigation, startPlayback, scroll: true, select: true);
        // The sentence is set after MoveTo because MoveTo clears SentenceIndex.
        RestoreSentence(text, ReadingSentences.At(text, offset)?.Index);
        return transition;
    }

    public bool TryAdvanceAtConsumption(PlaybackToken consumed, out ReaderPositionTransition transition)
    {
        transition = default;
        // While PCM text progress is on, that path moves the position instead, so this one stays
        // idle. Advancing stops at the last paragraph: with 5 paragraphs, index 4 does not
        // advance.
        if (pcmTextProgress || !IsCurrent(consumed) || ParagraphIndex >= paragraphCount - 1) return false;
        ParagraphIndex++; SentenceIndex = null;
        // The session stays the same, but the new paragraph makes the consumed token no longer
        // equal to the current one.
        token = new PlaybackToken(sessionId, ParagraphIndex);
        hasToken = true;
        transition = Emit(ReaderPositionCause.PcmConsumed, select: true, scroll: true, startPlayback: false);
        return true;
    }

    public bool TryNext(PlaybackToken current, out PlaybackToken next)
    {
        next = default;
        // This only computes the following token; the position itself does not move.
        if (!IsCurrent(current) || ParagraphIndex >= paragraphCount - 1) return false;
        next = new PlaybackToken(sessionId, ParagraphIndex + 1);
        return true;
    }

    public bool IsCurrent(PlaybackToken candidate) => hasToken && candidate == token && candidate.ParagraphIndex == ParagraphIndex;

    public ReaderPositionTransition Clear(ReaderPositionCause cause, bool clearProgress)
    {
        if (clearProgress) InvalidateToken();
        return Emit(cause, select: false, scroll: false, startPlayback: false);
    }

    public bool TryConsumeProgrammaticSelection(int? observedSelection)
    {
        // A null observation never matches, and a match clears the expectation so it is consumed
        // only once.
        if (!observedSelection.HasValue || expectedProgrammaticSelection != observedSelection.Value)
        {
            return false;
        }
        expectedProgrammaticSelection = null;
        return true;
    }

    public bool TryReassertNativeSelection(int? observedSelection, out int paragraphIndex)
    {
        paragraphIndex = 0;
        // Reasserts only when the native selection has been lost while the position still wants a
        // paragraph selected.
        if (observedSelection.HasValue || selectedIndex is not { } expected)
        {
            return false;
        }
        expectedProgrammaticSelection = expected;
        paragraphIndex = expected;
        return true;
    }

    public void MarkDataSourceReady()
    {
        dataSourceReady = true;
    }

    public void MarkLayoutReady()
    {
        layoutReady = true;
    }

    public bool TryReserveScroll(out ReaderPositionScrollRequest request)
    {
        // Each pending version is handed out at most once until a new Emit or a cancel resets the
        // reservation.
        if (!dataSourceReady || !layoutReady ||
            pendingScroll is not { } pending ||
            reservedScrollVersion == pending.Version)
        {
            request = default;
            return false;
        }
        reservedScrollVersion = pending.Version;
        request = pending;
        return true;
    }

    public bool TryPresentScroll(ReaderPositionScrollRequest request)
    {
        // Only the exact reserved request is accepted; a later Emit replaces pendingScroll, so an
        // older request is rejected.
        if (pendingScroll != request || reservedScrollVersion != request.Version) return false;
        pendingScroll = null;
        reservedScrollVersion = -1;
        presentedScrollVersion = request.Version;
        return true;
    }

    public void CancelPendingScroll()
    {
        pendingScroll = null;
        reservedScrollVersion = -1;
        presentedScrollVersion = -1;
    }

    public bool TryProjectNativeSelectionAfterScroll(ReaderPositionScrollRequest request, out int paragraphIndex)
    {
        paragraphIndex = 0;
        // Requires that this scroll was presented, that no later transition has happened since,
        // and that the selection still targets that paragraph.
        if (presentedScrollVersion != request.Version || request.Version != version || selectedIndex != request.ParagraphIndex) return false;
        expectedProgrammaticSelection = request.ParagraphIndex;
        paragraphIndex = request.ParagraphIndex;
        return true;
    }

    public bool TryProjectNativeSelectionWithoutScroll(out int paragraphIndex)
    {
        paragraphIndex = 0;
        if (selectedIndex is not { } expected) return false;
        expectedProgrammaticSelection = expected;
        paragraphIndex = expected;
        return true;
    }

    public bool TrySelectFromUser(int index, ReaderGestureIntent intent, out ReaderPositionTransition transition)
    {
        // Indexes outside the document are rejected here rather than clamped as MoveTo would.
        if (intent == ReaderGestureIntent.Ignore || index < 0 || index >= paragraphCount)
        {
            transition = default;
            return false;
        }
        bool play = intent == ReaderGestureIntent.DoubleTap;
        transition = MoveTo(index,
            play ? ReaderPositionCause.UserDoubleTapSelection : ReaderPositionCause.UserTapSelection,
            startPlayback: play, scroll: true, select: true);
        return true;
    }

    ReaderPositionTransition Emit(
        ReaderPositionCause cause, bool select, bool scroll, bool startPlayback)
    {
        // Every transition resets the selection expectation and the scroll state. For example,
        // version 4 becomes 5, and a scroll request carries version 5.
        selectedIndex = select ? ParagraphIndex : null;
        expectedProgrammaticSelection = selectedIndex;
        var transitionVersion = ++version;
        if (scroll)
            pendingScroll = new ReaderPositionScrollRequest(transitionVersion, ParagraphIndex);
        else pendingScroll = null;
        reservedScrollVersion = -1;
        presentedScrollVersion = -1;
        return new ReaderPositionTransition(
            cause, ParagraphIndex, token, selectedIndex, scroll ? ParagraphIndex : null,
            startPlayback, transitionVersion);
    }

    void InvalidateToken()
    {
        // A new session id means tokens minted before this point can never match tokens minted
        // later.
        sessionId++;
        pcmTextProgress = false;
        token = new PlaybackToken(-1, -1);
        hasToken = false;
    }

    /// <summary>
    /// With zero paragraphs the upper bound is 0, so any index becomes 0.
    /// </summary>
    int Clamp(int paragraphIndex) => Math.Clamp(paragraphIndex, 0, Math.Max(paragraphCount - 1, 0));
}
