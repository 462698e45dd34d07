/*
 * Measures how fast a local speech engine makes audio compared with real time, and remembers each
 * result per voice and device in app preferences. Measure loads the runtime, synthesizes a short
 * sample in the voice's language, and compares the seconds of audio received with the elapsed
 * clock time. Results live in one preference string whose first line is a channel version and
 * whose other lines are hashed key entries. Read, Save and Forget each reparse that whole string,
 * and Save and Forget then rewrite every entry.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LanriRix.Maui;

/// <summary>Local speech generation throughput.</summary>
internal sealed record VoicePerformanceResult(double AudioSeconds, double ProductionSeconds)
{
    /// <summary>
    /// NaN, infinities, zero and negative values all make a result invalid, so a zero production
    /// time can never look infinitely fast.
    /// </summary>
    internal bool Valid => double.IsFinite(AudioSeconds) && AudioSeconds > 0 && double.IsFinite(ProductionSeconds) && ProductionSeconds > 0;
    /// <summary>
    /// Example: 7 s of audio made in 4 s passes (7 &gt;= 5.6), but the same audio made in 5.5 s
    /// fails (7 &lt; 7.7).
    /// </summary>
    internal bool Supported => Valid && AudioSeconds >= VoicePerformanceCheck.MinimumThroughput * ProductionSeconds;
}

/// <summary>Measured local speed, checked on first use and then remembered.</summary>
internal static class VoicePerformanceCheck
{
    internal const double MinimumThroughput = 1.4;
    internal static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);
    const string CacheKey = "voice.performance.results";

    internal static bool Required(DownloadVoice? voice) => voice?.Engine is "pocket" or "piper" or "kokoro";

    internal static VoicePerformanceResult Measure(IPortableTtsRuntime runtime, VoiceAssets assets, CancellationToken cancellation, Func<TimeSpan>? clock = null, string? language = null)
    {
        cancellation.ThrowIfCancellationRequested();
        runtime.Load(assets);
        cancellation.ThrowIfCancellationRequested();
        language ??= assets.Language;
        var text = LocalSpeechAudio.SynthesisText(SpeechText.Prepare(VoiceSample.Text(language), language, assets.Engine).Spoken);
        var timer = Stopwatch.StartNew();
        // A caller can pass a clock to control the measured time; otherwise the stopwatch supplies
        // it.
        clock ??= () => timer.Elapsed;
        var started = clock();
        var audioSeconds = 0d;
        var completed = runtime.Generate(text, assets.SpeakerId, (samples, rate) =>
        {
            // Once cancellation is requested, the callback returns 0 instead of 1, and the check
            // after Generate then throws.
            if (cancellation.IsCancellationRequested) return 0;
            if (rate <= 0 || samples.Length == 0 || samples.Any(v => !float.IsFinite(v))) throw new InvalidDataException(UiText.SpeechFailed);
            // Example: 48000 samples at 24000 Hz adds 2 seconds.
            audioSeconds += (double)samples.Length / rate;
            return 1;
        });
        cancellation.ThrowIfCancellationRequested();
        var result = new VoicePerformanceResult(audioSeconds, (clock() - started).TotalSeconds);
        // An incomplete run, or one that yields no audio, throws rather than returning a result
        // that could be cached.
        if (!completed || !result.Valid) throw new InvalidDataException(UiText.SpeechFailed);
        return result;
    }

    static string Key(DownloadVoice voice, string device)
    {
        // The key covers the device, the voice's selection, version and hash, and the model's
        // version and hash, so any change gives a new key and a fresh measurement; pocket voices
        // use a separate prefix.
        var material = $"{(voice.Engine == "pocket" ? "rust-v1" : "1")}|{device}|{voice.SelectionId}|{voice.Version}|{voice.Sha256}|{voice.Model?.Version}|{voice.Model?.Sha256}";
        // SHA-256 as hex is always 64 characters, which matches the length check in ReadCache.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    static Dictionary<string, VoicePerformanceResult> ReadCache(int channelVersion)
    {
        var lines = Preferences.Get(CacheKey, "").Split('\n');
        // An absent preference splits into one empty line, which fails to parse; that case and a
        // version mismatch both clear the stored cache.
        if (!int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out var version) || version != channelVersion)
        {
            Preferences.Remove(CacheKey);
            return [];
        }
        var results = new Dictionary<string, VoicePerformanceResult>();
        foreach (var line in lines.Skip(1))
        {
            var p = line.Split('|');
            // Lines without exactly three fields, with a malformed key or with unparsable numbers
            // are skipped silently.
            if (p.Length == 3 && p[0].Length == 64 && p[0].All(Uri.IsHexDigit) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var audio) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                var result = new VoicePerformanceResult(audio, seconds);
                if (result.Valid) results[p[0]] = result;
            }
        }
        return results;
    }

    /// <summary>
    /// The R format round-trips doubles, so values read back equal those written.
    /// </summary>
    static void WriteCache(int channelVersion, Dictionary<string, VoicePerformanceResult> results)
        => Preferences.Set(CacheKey, channelVersion.ToString(CultureInfo.InvariantCulture) + "\n" + string.Join("\n", results.Select(p => FormattableString.Invariant($"{p.Key}|{p.Value.AudioSeconds:R}|{p.Value.ProductionSeconds:R}"))));

    internal static VoicePerformanceResult? Read(DownloadVoice voice, string device, int channelVersion = 4)
        => ReadCache(channelVersion).GetValueOrDefault(Key(voice, device));

    internal static void Save(DownloadVoice voice, string device, VoicePerformanceResult result, int channelVersion = 4)
    {
        // Only valid results are stored, matching what ReadCache keeps.
        if (!result.Valid) throw new ArgumentException("Invalid voice performance result.", nameof(result));
        var results = ReadCache(channelVersion);
        results[Key(voice, device)] = result;
        WriteCache(channelVersion, results);
    }

    internal static void Forget(DownloadVoice voice, string device, int channelVersion = 4)
    {
        var results = ReadCache(channelVersion);
        results.Remove(Key(voice, device));
        WriteCache(channelVersion, results);
    }
}

/// <summary>A short native playback sentence for each voice language.</summary>
internal static class VoiceSample
{
    /// <summary>
    /// Only the part before the first hyphen is matched, so "pt-BR" uses "pt"; any unknown language
    /// falls back to English.
    /// </summary>
    internal static string Text(string language) => language.Split('-')[0] switch
    {
        "it" => "Questa è la mia voce. Possiamo leggere insieme il tuo prossimo libro.",
        "sv" => "Hej! Det här är min röst. Vi kan läsa din nästa bok tillsammans.",
        "de" => "Das ist meine Stimme. Wir können dein nächstes Buch gemeinsam lesen.",
        "fr" => "Bonjour, voici ma voix. Nous pouvons lire votre prochain livre ensemble.",
        "es" => "Hola, esta es mi voz. Podemos leer juntos tu próximo libro.",
        "pt" => "Olá, esta é a minha voz. Podemos ler juntos o seu próximo livro.",
        "nl" => "Dit is mijn stem. We kunnen samen je volgende boek lezen.",
        "hi" => "नमस्ते। हम आपकी अगली किताब एक साथ पढ़ सकते हैं।",
        _ => "This is my voice. We can read your next book together.",
    };
}
