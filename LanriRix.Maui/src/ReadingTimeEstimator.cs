namespace LanriRix.Maui;

/// <summary>The playback configuration whose reading average must never be compared with another one.</summary>
public readonly record struct ReadingTimeProfileKey(string Engine, string VoiceId, int RateMilli)
{
    public double Rate => RateMilli / 1000.0;
    /// <summary>
    /// D4 pads the rate, so 0.5 becomes "0500". Rates of 10.0 and above give five digits.
    /// </summary>
    public string PersistenceKey => $"reading-time.v2.{Engine}.{VoiceId}.{RateMilli:D4}";

    public static ReadingTimeProfileKey Create(string engine, string voiceId, double rate)
    {
        engine = string.IsNullOrWhiteSpace(engine) ? "system" : engine.Trim().ToLowerInvariant();
        // The rate is stored in thousandths and clamped to 1..10000, e.g. 0.75 becomes 750. The
        // engine is lowercased so "Piper" and "piper" share a profile. The voice id keeps its
        // case.
        return new(engine, string.IsNullOrWhiteSpace(voiceId) ? "default" : voiceId.Trim(), Math.Clamp((int)Math.Round(rate * 1000, MidpointRounding.AwayFromZero), 1, 10000));
    }
}

/// <summary>The historical reading time and word count of one particular reading configuration.</summary>
public readonly record struct ReadingTimeProfile(int Words, double Seconds, int Samples, double? BaselineSecondsPerWord = null)
{
    /// <summary>
    /// The estimate stays provisional until at least 120 words and 30 seconds are recorded.
    /// </summary>
    public bool IsCalibrated => Words >= 120 && Seconds >= 30;

    /// <summary>
    /// `!(Seconds &gt; 0)` also routes NaN to the baseline or the bootstrap.
    /// </summary>
    public double SecondsPerWord(double bootstrap) =>
        Words <= 0 || !(Seconds > 0) ? BaselineSecondsPerWord ?? bootstrap : Seconds / Words;
}

/// <summary>Elapsed and remaining reading time, provisional until the profile is calibrated.</summary>
public readonly record struct ReadingTimeEstimate(TimeSpan Elapsed, TimeSpan Remaining, bool IsProvisional);

/// <summary>Owning EbookReader&apos;s exact engine, voice and rate average rather than a volume estimate.</summary>
public sealed class ReadingTimeEstimator(IReadingTimeProfileStore store, IReadingTimeBaselineProvider? baselines = null)
{
    const double DefaultRate = .5;
    // A neutral first estimate at the default rate, scaled to the actual rate.
    // The first valid session replaces it with observed timing.
    const double BootstrapSecondsPerWord = .2 / DefaultRate;
    const int ProfileWordBudget = 1000;

    /// <summary>Time spent so far plus the remaining words and spoken paragraph separators.</summary>
    public ReadingTimeEstimate Estimate(ReadingTimeProfileKey key, int wordsBefore, int wordsRemaining, int paragraphPausesRemaining, TimeSpan paragraphPause)
    {
        var profile = Resolve(key);
        double secondsPerWord = profile.SecondsPerWord(Bootstrap(key));
        var elapsed = TimeSpan.FromSeconds(Math.Max(0, wordsBefore) * secondsPerWord);
        double separatorSeconds = Math.Max(0, paragraphPause.TotalSeconds);
        if (key.Engine is "pocket" or "piper" or "kokoro")
        {
            // Local engines may shorten long paragraph pauses; the estimate uses the audible length.
            separatorSeconds = LocalSpeechAudio.AudibleParagraphPause((float)key.Rate, separatorSeconds, key.Engine);
        }
        var pauses = TimeSpan.FromSeconds(Math.Max(0, paragraphPausesRemaining) * separatorSeconds);
        var remaining = TimeSpan.FromSeconds(Math.Max(0, wordsRemaining) * secondsPerWord) + pauses;
        return new(elapsed, remaining, !profile.IsCalibrated);
    }

    /// <summary>Records only a complete-paragraph bound to one 1,000-word EbookReader profile.</summary>
    public bool Record(ReadingTimeProfileKey key, int words, TimeSpan audioDuration, bool valid)
    {
        if (!valid || words <= 0 || audioDuration <= TimeSpan.Zero) return false;
        var profile = Resolve(key);
        double seconds = audioDuration.TotalSeconds / words;
        // More than 30 seconds per word is not a real reading.
        if (seconds is <= 0 or > 30) return false;
        double baseline = profile.SecondsPerWord(Bootstrap(key));
        // The new sample is kept within a factor of 3 of the current average, which damps
        // outliers.
        double bounded = Math.Clamp(seconds, baseline / 3, baseline * 3);
        // History is capped at 1000 words. Old words keep the old average and lose weight first.
        // Example: 900 stored words plus a 300-word paragraph gives 700 + 300. A paragraph of 1000
        // or more words replaces all history.
        int current = Math.Min(words, ProfileWordBudget), existing = Math.Min(profile.Words, ProfileWordBudget - current);
        var updated = profile with
        {
            Words = existing + current,
            Seconds = baseline * existing + bounded * current,
            Samples = profile.Samples < int.MaxValue ? profile.Samples + 1 : int.MaxValue,
        };
        store.Save(key, updated);
        return true;
    }

    /// <summary>The public profile, including neutral bootstrap defaults.</summary>
    public ReadingTimeProfile Profile(ReadingTimeProfileKey key) => Resolve(key);

    /// <summary>
    /// A missing profile starts empty. It uses the provider baseline if there is one, otherwise the
    /// rate-scaled bootstrap.
    /// </summary>
    ReadingTimeProfile Resolve(ReadingTimeProfileKey key) => store.Load(key) ?? new(0, 0, 0, baselines?.SecondsPerWord(key));
    static double Bootstrap(ReadingTimeProfileKey key) => BootstrapSecondsPerWord * DefaultRate / key.Rate;
}

public interface IReadingTimeProfileStore
{
    ReadingTimeProfile? Load(ReadingTimeProfileKey key);
    void Save(ReadingTimeProfileKey key, ReadingTimeProfile profile);
}

/// <summary>Seconds per word to start from before a voice has any history of its own.</summary>
public interface IReadingTimeBaselineProvider
{
    double? SecondsPerWord(ReadingTimeProfileKey key);
}
