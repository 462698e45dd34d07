/*
 * Describes a downloadable voice as an immutable record, keyed for selection by its engine and id.
 */
namespace LanriRix.Maui;

public sealed record DownloadVoice(
    string Id,
    string Name,
    string Language,
    string Quality,
    string Path,
    long SizeBytes,
    string Sha256,
    string Engine = "piper",
    SharedVoiceModel? Model = null,
    int ChannelVersion = 1,
    int Version = 1)
{
    /// <summary>
    /// With the default engine and Id "x", this yields "piper:x".
    /// </summary>
    public string SelectionId => Engine + ":" + Id;
}
