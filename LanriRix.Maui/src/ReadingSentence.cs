namespace LanriRix.Maui;

/// <summary>
/// A single sentence, recorded as its placement within the flattened reading text.
/// </summary>
/// <param name="Index">Position of the sentence within the reading order.</param>
/// <param name="Start">Character offset of the sentence within the combined text.</param>
/// <param name="Length">Character length of the sentence.</param>
public readonly record struct ReadingSentence(int Index, int Start, int Length);
