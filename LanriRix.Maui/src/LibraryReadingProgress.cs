/*
 * Turns saved reading positions and paragraph indexes into library progress text: a percent or
 * new-book label, optionally followed by the remaining reading time. Paragraph indexes count only
 * non-blank paragraphs across all chapters in order. Both estimating methods pass the words read,
 * the words remaining, the number of pauses left and a per-pause duration to a
 * ReadingTimeEstimator.
 */
using LanriRix.Core;

namespace LanriRix.Maui;

public static class LibraryReadingProgress
{
    /// <summary>
    /// Floors the result, so paragraph 2 of 3 gives 66, and a book with no paragraphs counts as
    /// 100.
    /// </summary>
    public static int Percent(int paragraph, int totalParagraphs) =>
        totalParagraphs <= 0 ? 100 : (int)Math.Floor(100.0 * Math.Clamp(paragraph, 0, totalParagraphs) / totalParagraphs);

    public static string FromPosition(IEnumerable<ReadingPositionSyncRecord> records)
    {
        var position = ReadingPositionSyncCoordinator.LibraryPosition(records);
        // A progress mark at paragraph 0 with no sentence is treated like having no position, so
        // it shows the new-book label instead of 0%.
        var isNew = position is null || position.EventKind == ReadingPositionEventKind.ProgressMark &&
            position.GlobalParagraphIndex == 0 && position.SentenceIndex is null;
        // A real position with an out-of-range percent yields empty text rather than a wrong
        // figure.
        if (!isNew && position!.ProgressPercent is not (>= 0 and <= 100)) return string.Empty;
        var percent = isNew ? UiText.NewBook : $"{position!.ProgressPercent}%";
        // Time is appended only for a finite, non-negative value up to int.MaxValue * 60 seconds;
        // otherwise just the percent label is returned.
        if (position?.RemainingSeconds is not { } remaining || !double.IsFinite(remaining) ||
            remaining < 0 || remaining > int.MaxValue * 60d) return percent;
        return percent + " - " + ReadingTimeBarText.Elapsed(TimeSpan.FromSeconds(remaining), position!.RemainingTimeProvisional);
    }

    public static ReadingTimeEstimate EstimateSaved(BookContent book, int paragraph)
    {
        var paragraphs = book.Chapters.SelectMany(chapter => chapter.Paragraphs)
            .Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();
        var index = Math.Clamp(paragraph, 0, paragraphs.Length);
        var counts = paragraphs.Select(ReadingWordCount.Count).ToArray();
        var language = ReaderSettings.Language(book);
        var voice = ReaderSettings.Voice(book.Id, language);
        var profile = ReadingTimeProfileKey.Create(ReaderPolicy.EngineId(voice), voice, ReaderSettings.VoiceRate(voice, book.Id, language));
        // Pauses fall only between remaining paragraphs: with 10 paragraphs and index 8, two
        // remain and one pause is added. An index equal to the length gives zero, not -1.
        return new ReadingTimeEstimator(new PreferencesReadingTimeProfileStore()).Estimate(
            profile,
            counts.Take(index).Sum(),
            counts.Skip(index).Sum(),
            Math.Max(0, paragraphs.Length - index - 1),
            TimeSpan.FromSeconds(ReaderSettings.ParagraphPause(voice)));
    }

    public static LibraryReadingProgressSummary Create(
        BookContent book,
        int savedParagraphIndex,
        ReadingTimeProfileKey profile,
        ReadingTimeEstimator estimator,
        double paragraphPause = 0,
        bool hasReadingProgress = true)
    {
        var paragraphs = book.Chapters.SelectMany(chapter => chapter.Paragraphs)
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph)).ToArray();
        // A saved index at or past the end, or a book without text, counts as finished without
        // calling the estimator.
        if (paragraphs.Length == 0 || savedParagraphIndex >= paragraphs.Length) return new("100% - 00:00");
        var index = Math.Clamp(savedParagraphIndex, 0, paragraphs.Length - 1);
        var counts = paragraphs.Select(ReadingWordCount.Count).ToArray();
        var estimate = estimator.Estimate(
            profile,
            counts.Take(index).Sum(),
            counts.Skip(index).Sum(),
            Math.Max(0, paragraphs.Length - index - 1),
            TimeSpan.FromSeconds(Math.Max(0, paragraphPause)));
        var percent = Percent(index, paragraphs.Length);
        var elapsed = ReadingTimeBarText.Elapsed(estimate.Remaining, estimate.IsProvisional);
        return new((hasReadingProgress ? percent + "%" : UiText.NewBook) + " - " + elapsed);
    }
}
