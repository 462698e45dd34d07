/*
 * Writes an ONNX Runtime config that turns off the CPU memory arena into app data and returns a
 * "cpu:" provider string pointing at that file.
 */
namespace LanriRix.Maui;

/// <summary>Process-wide ONNX Runtime settings for every LanriRix sherpa/ONNX model.</summary>
internal static class SherpaRuntimeConfiguration
{
    internal const string Contents = "EnableCpuMemArena=0\n";
    static readonly object gate = new();

    internal static string Provider()
    {
        // The lock stops concurrent callers from writing the same file at once.
        lock (gate)
        {
            string directory = Path.Combine(FileSystem.AppDataDirectory, "speech-runtime"); Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "cpu-no-arena.conf");
            // The file is rewritten only when missing or different.
            if (!File.Exists(path) || File.ReadAllText(path) != Contents) File.WriteAllText(path, Contents);
            return "cpu:" + path;
        }
    }
}
