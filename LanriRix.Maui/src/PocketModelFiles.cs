/*
 * Maps a bundle's precision setting to the ONNX graph filename it uses, and wraps the native-asset
 * completeness check so that malformed files read as incomplete.
 */
using System.Text.Json;

namespace LanriRix.Maui;

internal static class PocketModelFiles
{
    /// <summary>
    /// A missing precision key means int8, while a present but null or unknown value throws.
    /// </summary>
    internal static string Precision(JsonElement bundle) => bundle.TryGetProperty("precision", out JsonElement value)
        ? value.GetString() switch
        {
            "fp16" => "fp16", "int8" => "int8",
            "selective-int8" => "selective-int8", "fp32" => "fp32",
            _ => throw new InvalidDataException("Precisione Pocket non supportata.")
        }
        : "int8";

    internal static string Graph(string module, string precision) => precision switch
    {
        "fp32" or "fp16" or "selective-int8" => module + ".onnx",
        "int8" => module + "_int8.onnx",
        _ => throw new InvalidDataException("Precisione Pocket non supportata.")
    };

    internal static bool Complete(string directory)
    {
        try { return PocketNativeAssets.Complete(directory); }
        catch (Exception exception) when (exception is IOException or JsonException
                                              or InvalidDataException or KeyNotFoundException
                                              or InvalidOperationException)
        {
            // Only the listed exception types are logged and turned into false; any other
            // exception propagates.
            PlaybackLog.WriteException("PocketModelFiles.invalid", exception, 0, -1, null, "Complete");
            return false;
        }
    }
}
