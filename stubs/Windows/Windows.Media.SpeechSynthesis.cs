// Stand-in for the Windows platform API (Windows.Media.SpeechSynthesis), which does not exist off Windows.
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage.Streams;

namespace Windows.Media.SpeechSynthesis
{
    public enum VoiceGender
    {
        Male = 0,
        Female = 1,
    }

    public sealed class VoiceInformation
    {
        internal VoiceInformation(string id, string displayName, string language, VoiceGender gender)
        {
            Id = id;
            DisplayName = displayName;
            Language = language;
            Gender = gender;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Language { get; }
        public VoiceGender Gender { get; }
    }

    public sealed class SpeechSynthesizerOptions
    {
        internal SpeechSynthesizerOptions() { }
        public bool IncludeWordBoundaryMetadata { get; set; }
    }

    /// <summary>Synthesized speech: a WAV file in memory, with its word-boundary track when asked for.</summary>
    public sealed class SpeechSynthesisStream : IRandomAccessStream
    {
        internal SpeechSynthesisStream(byte[] data, IReadOnlyList<TimedMetadataTrack> tracks)
        {
            Data = data;
            TimedMetadataTracks = tracks;
        }

        /// <summary>Stand-in: the WAV bytes.</summary>
        internal byte[] Data { get; }

        public string ContentType => "audio/wav";
        public IReadOnlyList<TimedMetadataTrack> TimedMetadataTracks { get; }
        public ulong Size => (ulong)Data.Length;
        public ulong Position { get; private set; }

        public void Seek(ulong position) => Position = Math.Min(position, Size);

        public void Dispose() { }
    }

    /// <summary>
    /// A synthesizer without a voice engine: the audio is silence, 16-bit mono PCM at 16 kHz,
    /// lasting CharacterDuration per character of the text; words become SpeechCues at the time
    /// of their characters.
    /// </summary>
    public sealed class SpeechSynthesizer : IDisposable
    {
        const int SampleRate = 16000;
        static readonly TimeSpan CharacterDuration = TimeSpan.FromMilliseconds(60);
        static readonly Regex Words = new(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*", RegexOptions.Compiled);

        /// <summary>
        /// A fixed list of four voices, unlike the real AllVoices, which lists the voices installed
        /// on the machine, so the count and order can differ.
        /// </summary>
        static readonly IReadOnlyList<VoiceInformation> voices =
        [
            new(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\MSTTS_V110_itIT_ElsaM",
                "Microsoft Elsa - Italian (Italy)", "it-IT", VoiceGender.Female),
            new(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\MSTTS_V110_itIT_CosimoM",
                "Microsoft Cosimo - Italian (Italy)", "it-IT", VoiceGender.Male),
            new(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\MSTTS_V110_enUS_ZiraM",
                "Microsoft Zira - English (United States)", "en-US", VoiceGender.Female),
            new(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\MSTTS_V110_enUS_DavidM",
                "Microsoft David - English (United States)", "en-US", VoiceGender.Male),
        ];

        public static IReadOnlyList<VoiceInformation> AllVoices => voices;

        /// <summary>
        /// The stub starts with the first fixed voice, while the real synthesizer starts with the
        /// system's default voice.
        /// </summary>
        public VoiceInformation Voice { get; set; } = voices[0];
        public SpeechSynthesizerOptions Options { get; } = new();

        /// <summary>Stand-in only: raised with the voice and the text of each synthesis (the host prints it).</summary>
        public static event Action<VoiceInformation, string>? Synthesizing;

        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            Synthesizing?.Invoke(Voice, text);
            string language = Voice.Language;
            bool words = Options.IncludeWordBoundaryMetadata;
            return new TaskAsyncOperation<SpeechSynthesisStream>(Task.Run(() => Synthesize(text, language, words)));
        }

        public void Dispose() { }

        static SpeechSynthesisStream Synthesize(string text, string language, bool words)
        {
            // No speech is rendered here, so the length comes only from the character count:
            // "Hello" gives 5 × 60 ms = 300 ms, or 4800 samples, and empty text still gives 960
            // samples. In the real synthesizer, the length depends on the voice.
            int samples = (int)(Math.Max(1, text.Length) * CharacterDuration.Ticks * SampleRate / TimeSpan.TicksPerSecond);
            var tracks = new List<TimedMetadataTrack>();
            if (words)
            {
                var track = new TimedMetadataTrack("SpeechWord", language, TimedMetadataKind.Speech) { Label = "SpeechWord" };
                foreach (Match word in Words.Matches(text))
                    track.AddCue(new SpeechCue
                    {
                        Text = word.Value,
                        StartPositionInInput = word.Index,
                        EndPositionInInput = word.Index + word.Length - 1,
                        StartTime = CharacterDuration * word.Index,
                        Duration = CharacterDuration * word.Length,
                    });
                tracks.Add(track);
            }
            return new SpeechSynthesisStream(Wav(samples), tracks);
        }

        static byte[] Wav(int samples)
        {
            const short channels = 1, bits = 16;
            int dataLength = samples * channels * bits / 8;
            var stream = new MemoryStream(44 + dataLength);
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF"u8);
                writer.Write(36 + dataLength);
                writer.Write("WAVE"u8);
                writer.Write("fmt "u8);
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(SampleRate);
                writer.Write(SampleRate * channels * bits / 8);
                writer.Write((short)(channels * bits / 8));
                writer.Write(bits);
                writer.Write("data"u8);
                writer.Write(dataLength);
                writer.Write(new byte[dataLength]);
            }
            return stream.ToArray();
        }
    }
}
