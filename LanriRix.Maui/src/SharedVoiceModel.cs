/*
 * Describes a shared voice package; Version defaults to 1.
 */
namespace LanriRix.Maui;

public sealed record SharedVoiceModel(
    string Id, string Path, long SizeBytes, string Sha256, int Version = 1);
