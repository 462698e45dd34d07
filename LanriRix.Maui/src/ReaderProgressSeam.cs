/*
 * Tracks one reader's progress slider. Outside a drag, Synchronize keeps the preview index on the
 * committed paragraph; Adjust or BeginDrag starts a drag, during which Preview moves the index,
 * and Release ends it, passing the last preview index to the reading position as a Progress move.
 */
namespace LanriRix.Maui;

/// <summary>
/// Owns one reader's drag preview and committed synchronization.
/// </summary>
public sealed class ReaderProgressSeam(int paragraphCount)
{
    /// <summary>
    /// A count of zero or less becomes 1, so Clamp's upper bound is never negative.
    /// </summary>
    private readonly int paragraphCount = Math.Max(paragraphCount, 1);
    private int previewIndex;

    public bool IsDragging { get; private set; }

    public void Synchronize(int paragraphIndex)
    {
        if (!IsDragging)
        {
            previewIndex = Clamp(paragraphIndex);
        }
    }

    public void BeginDrag() => IsDragging = true;

    public ReaderProgressAdjustment Adjust(double sliderValue)
    {
        // CommitImmediately is true only for the call that starts a drag.
        var began = !IsDragging;
        if (began)
        {
            BeginDrag();
        }

        return new(Preview(sliderValue), began);
    }

    public ReaderProgressPreview Preview(double sliderValue)
    {
        // Rounding is away from zero, then clamped: with 3 paragraphs, 1.5 gives 2 and 7.4 gives
        // 2.
        previewIndex = Clamp((int)Math.Round(
            sliderValue,
            MidpointRounding.AwayFromZero));
        return new(previewIndex, paragraphCount);
    }

    public ReaderPositionTransition Release(
        ReaderReadingPosition reading,
        bool wasPlaying)
    {
        IsDragging = false;
        return reading.MoveTo(
            previewIndex,
            ReaderPositionCause.Progress,
            wasPlaying,
            onlyWhileCurrent: true);
    }

    private int Clamp(int index) => Math.Clamp(index, 0, paragraphCount - 1);
}

public readonly record struct ReaderProgressPreview(
    int ParagraphIndex,
    int ParagraphCount);

public readonly record struct ReaderProgressAdjustment(
    ReaderProgressPreview Preview,
    bool CommitImmediately);
