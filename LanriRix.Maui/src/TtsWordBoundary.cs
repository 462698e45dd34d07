/*
 * One word event: start, length, index and stream-wide sample offset.
 */
namespace LanriRix.Maui;

internal readonly record struct TtsWordBoundary(
    int Start,
    int Length,
    int WordIndex,
    long SampleOffset);
