namespace LanriRix.Maui;

/// <summary>
/// Represents the persistent latest accepted reading position. The native player's
/// current request is tracked separately, so a Next or auto-advance command can move
/// beyond the restored position without being mistaken for a UI seek.
/// </summary>
public sealed class ReadingCursor
{
    private long sessionId;

    public int ParagraphIndex { get; private set; }

    /// <summary>Returns whether the cursor is on the final paragraph or the supplied paragraph count is invalid.</summary>
    public bool IsAtEnd(int paragraphCount) => ParagraphIndex >= paragraphCount - 1;

    public bool IsCurrent(PlaybackToken token)
        => token.SessionId == sessionId && token.ParagraphIndex == ParagraphIndex;

    public PlaybackToken Begin(int paragraphIndex, int paragraphCount)
    {
        // The returned token carries the clamped index, so Begin(12, 10) yields paragraph 9, not
        // 12.
        MoveTo(paragraphIndex, paragraphCount);
        return new PlaybackToken(sessionId, ParagraphIndex);
    }

    public bool TryAdvance(PlaybackToken token, int paragraphCount, out PlaybackToken next)
    {
        next = default;
        // A token from an earlier session or another paragraph is stale, so its callback changes
        // nothing.
        if (token.SessionId != sessionId || token.ParagraphIndex != ParagraphIndex || IsAtEnd(paragraphCount))
        {
            return false;
        }

        ParagraphIndex++;
        next = new PlaybackToken(sessionId, ParagraphIndex);
        return true;
    }

    public bool TryNext(PlaybackToken token, int paragraphCount, out PlaybackToken next)
    {
        next = default;
        if (token.SessionId != sessionId || token.ParagraphIndex != ParagraphIndex || IsAtEnd(paragraphCount))
        {
            return false;
        }

        // Unlike TryAdvance, this leaves ParagraphIndex unchanged, so the returned token is not
        // current until the cursor moves there.
        next = new PlaybackToken(sessionId, ParagraphIndex + 1);
        return true;
    }

    /// <summary>
    /// Math.Max keeps the upper bound at least 0, so a paragraph count of 0 gives index 0 instead
    /// of an invalid clamp range.
    /// </summary>
    public void MoveTo(int paragraphIndex, int paragraphCount)
        => ParagraphIndex = Math.Clamp(paragraphIndex, 0, Math.Max(paragraphCount - 1, 0));

    /// <summary>
    /// Bumping the id makes every token issued so far fail IsCurrent and TryAdvance.
    /// </summary>
    public void InvalidateSession() => sessionId++;
}

public readonly record struct PlaybackToken(long SessionId, int ParagraphIndex);
