/*
 * Immutable records pairing a projection string and version with an array of points.
 */
namespace LanriRix.Maui;

public readonly record struct BookImportPoint(int Paragraph, int Offset);

/// <summary>
/// Record equality compares the Paragraphs array by reference, not by contents.
/// </summary>
public sealed record BookImportMap(
    string Projection,
    int Version,
    BookImportPoint[] Paragraphs);
