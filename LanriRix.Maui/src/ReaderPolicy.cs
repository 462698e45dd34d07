/*
 * Static helpers classify voice identifiers by prefix, normalise language tags with a default, and
 * map a speech rate to a local playback rate.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

public static class ReaderPolicy
{
    public static bool IsLocalVoice(string voice) =>
        voice.StartsWith("piper:", StringComparison.Ordinal) ||
        voice.StartsWith("kokoro:", StringComparison.Ordinal) ||
        voice.StartsWith("pocket:", StringComparison.Ordinal);

    public static string EngineId(string voice) =>
        IsLocalVoice(voice) ? voice[..voice.IndexOf(':')] : "windows";

    public static string Language(string language) =>
        string.IsNullOrWhiteSpace(language)
            ? "it-IT"
            : language.Trim().Replace('_', '-');

    public static float PiperRate(float rate) =>
        Math.Clamp(rate, 0.2f, 0.74f) * 2 / 0.8f;

    public static float LocalPlaybackRate(string engine, float rate) =>
        PiperRate(rate);

    public static bool IsAudioSessionActivationSuccessful(bool activated, bool hasError) =>
        activated && !hasError;
}
