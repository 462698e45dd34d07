/*
 * Stores and checks a per-voice speed measurement for the Pocket engine in MAUI Preferences. The
 * key is a SHA-256 hash of the voice and model identity, so any change to version or hash stores
 * under a new key and older values no longer match. Save writes "threads|throughput" with
 * invariant formatting, and Read returns a configuration only when both fields parse back, the
 * thread count equals the runtime's fixed value and throughput is finite and positive.
 */
using System.Globalization;
using System.Text;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LanriRix.Maui;

internal sealed record PocketVoiceConfiguration(int Threads, double Throughput)
{
    /// <summary>
    /// The same 1.4 throughput cutoff that Recommend uses to filter samples.
    /// </summary>
    internal bool RecommendedSpeed => Throughput >= 1.4;
}

internal static class PocketVoiceOptimization
{
    private static string Key(DownloadVoice voice)
    {
        string identity = $"{voice.SelectionId}|{voice.Version}|{voice.Sha256}|{voice.Model?.Version}|{voice.Model?.Sha256}";
        byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return "voice.pocket.rust-v1.threads." + Convert.ToHexString(hash);
    }

    internal static PocketVoiceConfiguration? Read(DownloadVoice? voice)
    {
        if (voice?.Engine != "pocket") return null;
        string[] values = Preferences.Get(Key(voice), "").Split('|');
        return values.Length == 2
            && int.TryParse(values[0], out int threads) && threads == PocketTtsRuntime.Threads
            && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double throughput)
            && double.IsFinite(throughput) && throughput > 0
            ? new PocketVoiceConfiguration(threads, throughput)
            : null;
    }

    internal static void Save(DownloadVoice voice, PocketBenchSample sample)
    {
        if (voice.Engine != "pocket" || sample.Threads != PocketTtsRuntime.Threads
            || sample.Repetition < 1 || !double.IsFinite(sample.Throughput) || sample.Throughput <= 0)
            throw new ArgumentException("A completed warm Pocket measurement is required.");
        // The R format round-trips the double exactly; for example 2 and 1.75 are stored as
        // "2|1.75".
        Preferences.Set(Key(voice), FormattableString.Invariant($"{sample.Threads}|{sample.Throughput:R}"));
    }

    /// <summary>
    /// Because every kept sample must use the fixed thread count, the result is either that count
    /// or null. Samples without CPU cost are sorted last.
    /// </summary>
    internal static int? Recommend(IEnumerable<PocketBenchSample> samples) =>
        samples
            .Where(static s => s.Threads == PocketTtsRuntime.Threads
                && s.Repetition > 0 && double.IsFinite(s.Throughput) && s.Throughput >= 1.4)
            .OrderBy(static s => s.CpuPerAudioSecond ?? double.PositiveInfinity)
            .ThenBy(static s => s.Threads)
            .Select(static s => (int?)s.Threads)
            .FirstOrDefault();
}
