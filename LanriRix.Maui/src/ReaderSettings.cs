/*
 * Stores reader settings in MAUI Preferences under string keys. Each value is resolved from a
 * per-book key, then a shared defaults key, then a fixed fallback. Voices are also kept per
 * language and rates per voice. Reading progress is stored per book, with an in-memory revision
 * counter and a change event for listeners.
 */
namespace LanriRix.Maui;

public static class ReaderSettings
{
    /// <summary>
    /// Key("b1", "rate") gives "reader.b1.rate"; a null book gives "reader.defaults.rate".
    /// </summary>
    static string Key(string? book, string setting) => "reader." + (book ?? "defaults") + "." + setting;
    /// <summary>
    /// Falls back to the defaults voiceLanguage key, then "it-IT".
    /// </summary>
    public static string DefaultLanguage => Preferences.Get(
        Key(null, "language"),
        Preferences.Get(Key(null, "voiceLanguage"), "it-IT"));
    public static void SetDefaultLanguage(string language) => Preferences.Set(Key(null, "language"), language);
    public static void ResetBookOverrides(string book) { foreach (var name in new[] { "rate", "font", "language", "voice", "voiceLanguage" }) Preferences.Remove(Key(book, name)); }
    /// <summary>
    /// Book key, then defaults key, then .50, and the result is clamped, so a stored .9 reads as
    /// .74.
    /// </summary>
    public static double Rate(string book) => Math.Clamp(Get(book, "rate", .50), .20, .74);
    public static double Font(string book) => Math.Clamp(Get(book, "font", 20d), 14d, 36d);
    static double Get(string? book, string setting, double fallback) => Preferences.Get(Key(book, setting), Preferences.Get(Key(null, setting), fallback));
    public static void SetRate(string book, double value) => Preferences.Set(Key(book, "rate"), value);
    static string VoiceKey(string voice, string setting) => "reader.voice." + voice + "." + setting;
    /// <summary>
    /// Rates are stored per voice. With no voice, they key on the lowercased result of
    /// ReaderPolicy.Language; with neither, the identity is empty.
    /// </summary>
    static string RateIdentity(string voice, string? language)
        => !string.IsNullOrWhiteSpace(voice) ? voice
            : string.IsNullOrWhiteSpace(language) ? "" : "system-default:" + ReaderPolicy.Language(language).ToLowerInvariant();
    public static double VoiceRate(string voice, string book, string? language = null)
    {
        var identity = RateIdentity(voice, language);
        // An empty identity, or no stored voice rate, falls back to the book rate.
        return identity.Length > 0 ? Math.Clamp(Preferences.Get(VoiceKey(identity, "rate"), Rate(book)), .20, .74) : Rate(book);
    }
    /// <summary>
    /// Does nothing when the identity is empty.
    /// </summary>
    public static void SetVoiceRate(string voice, double value, string? language = null)
    { var identity = RateIdentity(voice, language); if (identity.Length > 0) Preferences.Set(VoiceKey(identity, "rate"), Math.Clamp(value, .20, .74)); }
    static readonly double[] ParagraphPauseValues = { 0, .10, .20, .40 };
    /// <summary>
    /// The shared key wins once it exists. Before that, an older per-voice key is read, and a blank
    /// voice gives 0.
    /// </summary>
    public static double ParagraphPause(string voice)
        => NormalizeParagraphPause(Preferences.ContainsKey(Key(null, "paragraphPause"))
            ? Preferences.Get(Key(null, "paragraphPause"), 0d)
            : string.IsNullOrWhiteSpace(voice) ? 0 : Preferences.Get(VoiceKey(voice, "paragraphPause"), 0d));
    public static void SetParagraphPause(double value) => Preferences.Set(Key(null, "paragraphPause"), NormalizeParagraphPause(value));
    /// <summary>
    /// Snaps to the nearest allowed value, so .33 gives .40 and .12 gives .10.
    /// </summary>
    static double NormalizeParagraphPause(double value) => ParagraphPauseValues.OrderBy(candidate => Math.Abs(candidate - value)).First();
    public static void SetFont(string book, double value) => Preferences.Set(Key(book, "font"), value);
    public static string Language(BookContent book) => ReaderPolicy.Language(Preferences.Get(Key(book.Id, "language"), book.Language));
    /// <summary>
    /// The per-book voice is dropped when its stored voiceLanguage has a different primary subtag,
    /// including when none is stored.
    /// </summary>
    public static void SetLanguage(string book, string language) { Preferences.Set(Key(book, "language"), language); if (!Compatible(Preferences.Get(Key(book, "voiceLanguage"), ""), language)) Preferences.Remove(Key(book, "voice")); }
    /// <summary>
    /// Keyed by the lowercased primary subtag, so "pt_BR" and "pt-PT" share
    /// "reader.defaults.voiceByLanguage.pt".
    /// </summary>
    static string DefaultVoiceKey(string language) => "reader.defaults.voiceByLanguage." + language.Replace('_', '-').Split('-')[0].ToLowerInvariant();
    /// <summary>
    /// Order: the per-book voice, then the per-language default, then the older shared voice if its
    /// language matches, else empty.
    /// </summary>
    public static string Voice(string? book, string language)
    {
        var voice = book == null ? "" : Preferences.Get(Key(book, "voice"), "");
        if (!string.IsNullOrEmpty(voice)) return voice;
        var preferred = Preferences.Get(DefaultVoiceKey(language), "");
        if (!string.IsNullOrEmpty(preferred)) return preferred;
        return Compatible(Preferences.Get(Key(null, "voiceLanguage"), ""), language) ? Preferences.Get(Key(null, "voice"), "") : "";
    }
    /// <summary>
    /// Compares primary subtags case-insensitively, so "en_US" and "EN-gb" match.
    /// </summary>
    public static bool Compatible(string a, string b) => a.Replace('_', '-').Split('-')[0].Equals(b.Replace('_', '-').Split('-')[0], StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns true when the resolved voice was unavailable. In that case the book override is
    /// dropped, and if the voice it then inherits is also unavailable, the language default and a
    /// matching shared voice are removed too.
    /// </summary>
    internal static bool ClearUnavailableVoice(string? book, string language, Func<string, bool> available)
    {
        var identifier = Voice(book, language);
        if (identifier.Length == 0 || available(identifier)) return false;
        if (book != null) ResetVoice(book);
        var inherited = Voice(book, language);
        if (inherited.Length > 0 && !available(inherited))
        {
            Preferences.Remove(DefaultVoiceKey(language));
            if (Preferences.Get(Key(null, "voice"), "") == inherited) Preferences.Remove(Key(null, "voice"));
        }
        return true;
    }
    public static void SetVoice(string? book, string voice, string language)
    {
        if (book == null)
        {
            // Migrate the pre-per-language key once.
            var previousLanguage = Preferences.Get(Key(null, "voiceLanguage"), "");
            var previousVoice = Preferences.Get(Key(null, "voice"), "");
            if (previousLanguage.Length > 0 && previousVoice.Length > 0 && !Preferences.ContainsKey(DefaultVoiceKey(previousLanguage)))
                Preferences.Set(DefaultVoiceKey(previousLanguage), previousVoice);
            Preferences.Set(DefaultVoiceKey(language), voice);
        }
        // With a null book, this also writes the defaults voice and voiceLanguage keys.
        Preferences.Set(Key(book, "voice"), voice); Preferences.Set(Key(book, "voiceLanguage"), language);
    }
    public static void ResetVoice(string book) => Preferences.Remove(Key(book, "voice"));
    /// <summary>
    /// A saved sentence counts only for the paragraph it was saved with; otherwise this returns
    /// null.
    /// </summary>
    public static int? ReadingSentence(string book, int paragraphIndex)
    {
        var sentenceParagraph = Preferences.Get("reading-sentence-paragraph." + book, -1);
        var sentence = Preferences.Get("reading-sentence." + book, -1);
        return sentenceParagraph == paragraphIndex && sentence >= 0 ? sentence : null;
    }
    public static void SetReadingProgress(string book, int paragraphIndex, int? sentenceIndex = null, bool notify = true)
    {
        var previousParagraph = Preferences.Get("reading-progress." + book, -1);
        var previousSentence = Preferences.Get("reading-sentence." + book, -1);

        // The revision rises on every call, even when nothing stored changes; only the log entry
        // depends on a change.
        progressRevisions[book] = ProgressRevision(book) + 1;
        // Negative paragraph indexes are stored as 0, and a null sentence as -1.
        Preferences.Set("reading-progress." + book, Math.Max(0, paragraphIndex));
        Preferences.Set("reading-sentence-paragraph." + book, Math.Max(0, paragraphIndex));
        Preferences.Set("reading-sentence." + book, sentenceIndex ?? -1);
        if (previousParagraph != Math.Max(0, paragraphIndex) || previousSentence != (sentenceIndex ?? -1))
            PlaybackLog.WriteDeferred("position.local.saved", 0, Math.Max(0, paragraphIndex),
                null, $"book={book};sentence={sentenceIndex?.ToString() ?? "none"};previousParagraph={previousParagraph};previousSentence={previousSentence};revision={ProgressRevision(book)};storage=preferences-api");
        if (notify) ReadingProgressChanged?.Invoke(book);
    }
    public static void RemoveBook(string id)
    {
        // Also drops the progress, sentence and import keys; the in-memory revision is kept.
        foreach (var name in new[] { "rate", "font", "language", "voice", "voiceLanguage" }) Preferences.Remove(Key(id, name));
        Preferences.Remove("reading-progress." + id);
        Preferences.Remove("reading-sentence." + id);
        Preferences.Remove("reading-sentence-paragraph." + id);
        Preferences.Remove("reading-import-version." + id);
        Preferences.Remove("reading-import-upgrade." + id);
    }
    public static event Action<string?>? ReadingProgressChanged;
    /// <summary>
    /// Held only in memory, so revisions restart at 0 in each process, and unknown books read 0.
    /// </summary>
    static readonly Dictionary<string, long> progressRevisions = new();
    public static long ProgressRevision(string book) => progressRevisions.GetValueOrDefault(book);
}
