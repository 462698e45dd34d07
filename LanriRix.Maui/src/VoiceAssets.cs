/*
 * Immutable positional record with value equality; the last five parameters have defaults.
 */
namespace LanriRix.Maui;

public sealed record VoiceAssets(
    string Model,
    string Tokens,
    string Data,
    string Engine = "piper",
    string Voices = "",
    string Language = "",
    int SpeakerId = 0,
    int CpuThreads = 1)
{
}
