/*
 * Prepares paragraph text for local synthesis and emits silence for paragraphs with nothing to
 * speak. Scene separators become blanks and yield about one second of silence scaled by the
 * engine's playback rate. Other paragraphs that reduce to whitespace yield one zero sample.
 */
namespace LanriRix.Maui;

static class LocalSpeechAudio
{
	/// <summary>
	/// Separators become spaces of the same length, and dialogue punctuation is rewritten only when
	/// a « or » is present.
	/// </summary>
	internal static string SynthesisText(string text)
		=> SpeechText.IsSceneSeparator(text)
			? new string(' ', text.Length)
			: !text.Contains('«') && !text.Contains('»')
				? text
				: SpeechText.DialoguePunctuation(SpeechText.SilencePunctuationOnlySentences(text));

	internal static bool EmitSilentParagraph(string text, VoiceAssets assets, Func<float[], int, int> append, float rate = 0.5f, int sampleRate = 0)
	{
		if (SpeechText.IsSceneSeparator(text))
		{
			if (sampleRate <= 0)
				sampleRate = assets.Engine is "kokoro" or "pocket" ? 24000 : 22050;
			// Example: at 24000 Hz with a rate factor of 1.0, this appends 24000 zero samples.
			var silence = (int)Math.Ceiling(sampleRate * 1.0 * ReaderPolicy.LocalPlaybackRate(assets.Engine, rate));
			return append(new float[silence], sampleRate) != 0;
		}
		if (!string.IsNullOrWhiteSpace(SynthesisText(text)))
			return false;
		if (sampleRate <= 0)
			sampleRate = assets.Engine is "kokoro" or "pocket" ? 24000 : 22050;
		return append(new float[1], sampleRate) != 0;
	}

	internal static double SentencePause(float rate, string engine = "")
		=> 0.35 * ReaderPolicy.LocalPlaybackRate(engine, rate);

	internal static double ParagraphPause(float rate, double configured, bool joinsSpokenParagraphs, string engine = "")
		=> joinsSpokenParagraphs ? Math.Max(configured, SentencePause(rate, engine)) : 0;

	internal static double AudibleParagraphPause(float rate, double configured, string engine = "")
		=> ParagraphPause(rate, configured, joinsSpokenParagraphs: true, engine) / ReaderPolicy.LocalPlaybackRate(engine, rate);
}
