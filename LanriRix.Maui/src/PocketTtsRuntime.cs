/*
 * Loads a Pocket voice into a native Rust engine and streams synthesized audio from it, optionally
 * with word-timing events. Load checks the voice assets, builds a JSON options object from the two
 * manifests and creates a native handle, which Dispose later frees. Generate and
 * GenerateWithWordTiming split text into token chunks and call the native generator once per
 * chunk. The native side calls back into the static OnPcm and OnWord methods through a pinned
 * StreamContext handle. Callback failures are captured there and rethrown on the calling thread
 * after each native call returns.
 */
using Leggio.Documents;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LanriRix.Maui;

/// <summary>
/// The intraOpThreads parameter is accepted only when it is null or equal to Threads; Load rejects
/// any other value.
/// </summary>
internal sealed class PocketTtsRuntime(
    int? seed = null,
    Action<string>? timingDiagnostic = null,
    int? intraOpThreads = null) : IPortableTtsRuntime, IDisposable
{
    private Action<string>? _timingDiagnostic = timingDiagnostic;
    private int? _intraOpThreads = intraOpThreads;
    internal const int Threads = 2;
    /// <summary>
    /// With no seed, a random non-negative int is drawn once per instance, so every Load reuses it.
    /// The unchecked cast turns a negative explicit seed into a large ulong instead of throwing.
    /// </summary>
    private readonly ulong nativeSeed = unchecked((ulong)(seed ?? RandomNumberGenerator.GetInt32(int.MaxValue)));
    private nint runtime;
    private PocketTokenizer? tokenizer;
    private VoiceAssets? loaded;

    internal static bool SupportsLanguage(string language) => language is
        "it" or "en" or "es" or "fr" or "de" or "pt" or "nl";

    public void Load(VoiceAssets assets)
    {
        // Loading assets equal to the current ones returns without rebuilding the native engine.
        if (loaded == assets) return;
        // Frees any earlier native handle and clears state before building a new one, so a failed
        // load never leaves the old voice half active.
        Dispose();
        if (_intraOpThreads is not null and not Threads)
            throw new ArgumentOutOfRangeException(nameof(intraOpThreads), "Pocket Rust usa un pool condiviso di due thread.");
        Stopwatch clock = Stopwatch.StartNew();
        PlaybackLog.Write("pocket.rust.load.start", 0, -1, null,
            $"threads={Threads};onnxInference=false;coremlInference=false");
        try
        {
            // Only the Pocket engine, the languages listed in SupportsLanguage and a complete
            // native asset folder are accepted.
            if (assets.Engine != "pocket" || !SupportsLanguage(assets.Language) || !PocketNativeAssets.Complete(assets.Data))
                throw new InvalidDataException("La voce Pocket richiede il modello Rust: aggiornare il download della voce.");
            using JsonDocument nativeManifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(assets.Data!, "rust-model.json")));
            using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(assets.Model));
            // Temperature, EOS threshold and decode steps from the model manifest are forwarded to
            // the native engine below.
            PocketModelConfiguration defaults = PocketModelConfiguration.Read(manifest.RootElement);
            tokenizer = new(assets.Tokens, manifest.RootElement);
            // The native create call receives this single JSON string, which combines paths, the
            // source config and hash from the native manifest, sampling defaults and the seed.
            string options = JsonSerializer.Serialize(new
            {
                source = nativeManifest.RootElement.GetProperty("source").GetProperty("source").GetProperty("resolvedConfig"),
                weights = PocketNativeAssets.WeightPath(assets.Data!, nativeManifest.RootElement),
                tokenizer = assets.Tokens,
                voice = assets.Voices,
                sourceSha256 = nativeManifest.RootElement.GetProperty("source").GetProperty("source").GetProperty("weights").GetProperty("sha256").GetString(),
                language = assets.Language,
                precision = PocketModelFiles.Precision(manifest.RootElement),
                temperature = defaults.Temperature,
                eosThreshold = defaults.EosThreshold,
                decodeSteps = defaults.DecodeSteps,
                seed = nativeSeed
            });
            runtime = Native.Create(options);
            // A zero handle means creation failed, and the reason is read from the native
            // last-error slot.
            if (runtime == nint.Zero) throw new InvalidOperationException(Native.Error());
            loaded = assets;
            PlaybackLog.Write("pocket.rust.load.finish", 0, -1, null,
                $"durationMs={clock.ElapsedMilliseconds};threads={Threads};precision={PocketModelFiles.Precision(manifest.RootElement)};seed={nativeSeed};rng=RustStdRng;language={assets.Language};upstream=a922b912dfa366975294afb568d815b305acde5d;timestamps=rust");
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("pocket.rust.load.failed", error, 0, -1, $"durationMs={clock.ElapsedMilliseconds};threads={Threads}");
            // Cleanup runs in its own try so a cleanup failure is only logged and the original
            // load exception is the one rethrown.
            try { Dispose(); } catch (Exception cleanup) { PlaybackLog.WriteException("pocket.rust.cleanup.failed", cleanup); }
            throw;
        }
    }

    /// <summary>
    /// speakerId is not used here; the voice comes from the loaded assets.
    /// </summary>
    public bool Generate(string text, int speakerId, Func<float[], int, int> callback)
    {
        if (runtime == 0 || tokenizer is null || loaded is null)
            throw new InvalidOperationException("Motore Rust non caricato.");
        ArgumentNullException.ThrowIfNull(callback);
        StreamContext stream = new(callback);
        // The handle lets the static callbacks recover this call's StreamContext from the user
        // pointer; it is freed in the finally block.
        GCHandle handle = GCHandle.Alloc(stream);
        try
        {
            foreach (PocketTokenizer.Chunk chunk in tokenizer.Chunks(text))
            {
                // The checked cast makes a negative token id throw an OverflowException instead of
                // wrapping.
                uint[] tokens = chunk.Tokens.Select(static t => checked((uint)t)).ToArray();
                // Each chunk gets three frames beyond the tokenizer's FramesAfterEos value.
                int status = Native.Generate(runtime, tokens, (nuint)tokens.Length,
                    (nuint)(chunk.FramesAfterEos + 3), Pcm, GCHandle.ToIntPtr(handle));
                // Rethrows any exception captured inside a callback, keeping its original stack
                // trace, before the status code is looked at.
                stream.Error?.Throw();
                if (status < 0) throw new InvalidOperationException(Native.Error());
                // A zero status or a consumer cancellation stops the remaining chunks, and the
                // call reports false.
                if (status == 0 || stream.Cancelled) return false;
            }
            // True only if at least one PCM block reached the consumer.
            return stream.HasSamples;
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("pocket.rust.generate.failed", error, 0, -1, $"threads={Threads}");
            throw;
        }
        finally { handle.Free(); }
    }

    /// <summary>
    /// Static fields keep these delegates reachable for as long as native code may call through
    /// their function pointers.
    /// </summary>
    private static readonly Native.Pcm Pcm = OnPcm;
    private static readonly Native.Word Word = OnWord;

    /// <summary>
    /// Returning 1 asks the native generator to continue and 0 asks it to stop. Once an error or
    /// cancellation is recorded, every later block is refused.
    /// </summary>
    private static int OnPcm(nint samples, nuint length, nuint rate, nint user)
    {
        StreamContext stream = (StreamContext)GCHandle.FromIntPtr(user).Target!;
        if (stream.Error is not null || stream.Cancelled) return 0;
        try
        {
            // 1,440,000 samples at the required 24,000 Hz is 60 seconds, the largest block
            // accepted.
            if (samples == 0 || length == 0 || length > 1440000 || rate != 24000)
                throw new InvalidDataException("Audio Rust non valido.");
            // The native buffer is copied into a managed array before validation so the consumer
            // never sees native memory.
            float[] copy = new float[checked((int)length)];
            Marshal.Copy(samples, copy, 0, copy.Length);
            if (copy.Any(static value => !float.IsFinite(value)))
                throw new InvalidDataException("Audio Rust contiene valori non finiti.");
            stream.HasSamples = true;
            // This running total becomes ChunkBase for the next chunk in timed generation.
            stream.Samples = checked(stream.Samples + copy.Length);
            // A consumer result of 0 marks the stream cancelled, which both callbacks and the
            // generation loop honour.
            if (stream.Callback(copy, (int)rate) == 0)
            {
                stream.Cancelled = true;
                return 0;
            }
            return 1;
        }
        catch (Exception error) { stream.Error = ExceptionDispatchInfo.Capture(error); return 0; }
    }

    private static int OnWord(nuint start, nuint length, int index, nuint offset, int isEnd, nint user)
    {
        StreamContext stream = (StreamContext)GCHandle.FromIntPtr(user).Target!;
        if (stream.Error is not null || stream.Cancelled) return 0;
        try
        {
            // End events, and all events while timing is switched off, are acknowledged with 1
            // without being reported.
            if (isEnd != 0 || stream.TimingActive?.Invoke() != true) return 1;
            if (index < 0 || length == 0 || stream.Word is null)
                throw new InvalidDataException("Evento parola Rust non valido.");
            // Repeated events for the same word index are ignored, so each word is reported once
            // per run.
            if (index == stream.LastWord) return 1;
            // Turns a chunk-relative offset into a stream offset. For example, ChunkBase 48000
            // plus offset 1200 gives SampleOffset 49200. Checked casts send oversized values to
            // the captured error.
            stream.Word(checked(new TtsWordBoundary((int)start, (int)length, index, stream.ChunkBase + (long)offset)));
            stream.LastWord = index;
            return 1;
        }
        catch (Exception error) { stream.Error = ExceptionDispatchInfo.Capture(error); return 0; }
    }

    /// <summary>
    /// Holds the reason word timing is off, or null when the checkpoint supports it.
    /// </summary>
    internal string? WordTimingUnavailable { get; private set; }

    public bool PrepareWordTiming()
    {
        if (loaded is null) throw new InvalidOperationException("Voce Pocket non caricata.");
        // The native query returns 1 for supported and a negative value for an error; any other
        // value means timing heads are absent.
        int supported = Native.SupportsTiming(runtime);
        if (supported < 0) throw new InvalidOperationException(Native.Error());
        WordTimingUnavailable = supported == 1 ? null : "rust-checkpoint-without-timestamp-heads";
        if (WordTimingUnavailable is not null) _timingDiagnostic?.Invoke(WordTimingUnavailable);
        return supported == 1;
    }

    public bool GenerateWithWordTiming(
        string text, int speakerId, Func<float[], int, int> callback, Action<TtsWordBoundary> word) =>
        GenerateWithWordTiming(text, speakerId, callback, word, () => true);

    public bool GenerateWithWordTiming(
        string text, int speakerId, Func<float[], int, int> callback,
        Action<TtsWordBoundary> word, Func<bool> timingActive)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(timingActive);
        // Falls back to plain generation when the caller has timing off or the checkpoint cannot
        // produce it.
        if (!timingActive() || !PrepareWordTiming()) return Generate(text, speakerId, callback);
        if (runtime == 0 || tokenizer is null)
            throw new InvalidOperationException("Motore Rust non caricato.");
        PocketWordTiming.Layout[] layouts;
        // If the text cannot be mapped to word units, the failure is logged and recorded, and
        // audio is still generated without word events.
        try { layouts = PocketWordTiming.Layouts(text, tokenizer.Chunks(text), tokenizer); }
        catch (InvalidDataException error)
        {
            PlaybackLog.WriteException("pocket.rust.word-layout.failed", error);
            WordTimingUnavailable = "rust-word-layout-unavailable";
            _timingDiagnostic?.Invoke(WordTimingUnavailable);
            return Generate(text, speakerId, callback);
        }

        StreamContext stream = new(callback, word, timingActive);
        GCHandle handle = GCHandle.Alloc(stream);
        try
        {
            foreach (PocketWordTiming.Layout layout in layouts)
            {
                uint[] tokens = layout.Chunk.Tokens.Select(static t => checked((uint)t)).ToArray();
                // Copies the token-by-unit matrix into one array per token, because
                // System.Text.Json does not serialize multidimensional arrays.
                float[][] distributions = Enumerable.Range(0, tokens.Length)
                    .Select(t => Enumerable.Range(0, layout.Units.Length).Select(u => layout.TokenUnits[t, u]).ToArray())
                    .ToArray();
                var valueUnits = layout.Units.Select(u => new
                {
                    Start = Math.Max(0, u.Start),
                    u.Length,
                    u.WordIndex,
                    u.Synthetic,
                });
                string units = JsonSerializer.Serialize(new { units = valueUnits, tokenUnits = distributions });
                // Word offsets reported during this chunk are based on the samples already
                // delivered by earlier chunks.
                stream.ChunkBase = stream.Samples;
                // timingActive is checked again for each chunk, so timing can be switched off
                // mid-text and later chunks then run untimed.
                int status = timingActive()
                    ? Native.GenerateTimed(runtime, tokens, (nuint)tokens.Length,
                        (nuint)(layout.Chunk.FramesAfterEos + 3), units, Pcm, Word, GCHandle.ToIntPtr(handle))
                    : Native.Generate(runtime, tokens, (nuint)tokens.Length,
                        (nuint)(layout.Chunk.FramesAfterEos + 3), Pcm, GCHandle.ToIntPtr(handle));
                stream.Error?.Throw();
                if (status < 0) throw new InvalidOperationException(Native.Error());
                if (status == 0 || stream.Cancelled) return false;
            }
            return stream.HasSamples;
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("pocket.rust.timed-generate.failed", error, 0, -1, $"threads={Threads}");
            throw;
        }
        finally { handle.Free(); }
    }

    /// <summary>
    /// Per-call state shared between the generation loop and the static callbacks through a
    /// GCHandle; it lives only for one Generate call.
    /// </summary>
    private sealed class StreamContext(
        Func<float[], int, int> callback, Action<TtsWordBoundary>? word = null, Func<bool>? timingActive = null)
    {
        internal readonly Func<float[], int, int> Callback = callback;
        internal ExceptionDispatchInfo? Error;
        internal bool HasSamples;
        internal bool Cancelled;
        internal long Samples;
        internal long ChunkBase;
        /// <summary>
        /// Starts at -1 so the first word, index 0, is never treated as a repeat.
        /// </summary>
        internal int LastWord = -1;
        internal readonly Action<TtsWordBoundary>? Word = word;
        internal readonly Func<bool>? TimingActive = timingActive;
    }
    private static class Native
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int Pcm(nint samples, nuint length, nuint rate, nint user);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int Word(nuint start, nuint length, int index, nuint sampleOffset, int isEnd, nint user);
        private const string Library = "leggio_pocket_rust";
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_create", CallingConvention = CallingConvention.Cdecl)]
        internal static extern nint Create([MarshalAs(UnmanagedType.LPUTF8Str)] string options);
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_generate", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Generate(nint runtime, uint[] tokens, nuint length,
            nuint framesAfterEos, Pcm callback, nint user);
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_generate_timed", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GenerateTimed(nint runtime, uint[] tokens, nuint length,
            nuint framesAfterEos, [MarshalAs(UnmanagedType.LPUTF8Str)] string layout,
            Pcm callback, Word word, nint user);
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_supports_timing", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SupportsTiming(nint runtime);
        /// <summary>
        /// A return of 1 means the handle was destroyed; Dispose treats anything else as failure.
        /// </summary>
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Destroy(nint runtime);
        [DllImport(Library, EntryPoint = "leggio_pocket_rust_error", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint LastError();
        /// <summary>
        /// Falls back to a fixed message when the native side has no error text.
        /// </summary>
        internal static string Error() => Marshal.PtrToStringUTF8(LastError()) ?? "Rust non ha restituito dettagli dell'errore.";
    }

    /// <summary>
    /// Applies a linear ramp over the first 120 samples: sample 0 becomes silent, sample 119 keeps
    /// full gain and sample 60 is scaled by about 0.504. Shorter arrays ramp only over their own
    /// length.
    /// </summary>
    internal static void ApplyChunkFadeIn(float[] samples)
    {
        int count = Math.Min(120, samples.Length);
        for (int i = 0; i < count; i++) samples[i] *= i / 119f;
    }

    public void Dispose()
    {
        // Fields are cleared before the native destroy call, so calling Dispose again, or after a
        // failed destroy, does nothing.
        nint old = runtime;
        runtime = 0;
        tokenizer = null;
        loaded = null;
        WordTimingUnavailable = null;
        if (old == 0 || Native.Destroy(old) == 1) return;
        var error = new InvalidOperationException(Native.Error());
        PlaybackLog.WriteException("pocket.rust.dispose.failed", error);
        throw error;
    }
}
