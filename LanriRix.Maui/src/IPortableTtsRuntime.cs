/*
 * Declares a text-to-speech runtime that loads voice assets and streams generated samples for a
 * speaker to a callback.
 */
namespace LanriRix.Maui;

interface IPortableTtsRuntime : IDisposable {
    void Load(VoiceAssets assets);
    bool Generate(string text, int speakerId, Func<float[], int, int> callback);
    bool PrepareWordTiming() => false;
    bool GenerateWithWordTiming(
        string text,
        int speakerId,
        Func<float[], int, int> callback,
        Action<TtsWordBoundary> word)
        => Generate(text, speakerId, callback);
    /// <summary>
    /// By default timingActive is ignored and the call forwards to the four-argument overload,
    /// whose own default drops word and calls Generate.
    /// </summary>
    bool GenerateWithWordTiming(
        string text,
        int speakerId,
        Func<float[], int, int> callback,
        Action<TtsWordBoundary> word,
        Func<bool> timingActive)
        => GenerateWithWordTiming(text, speakerId, callback, word);
}
