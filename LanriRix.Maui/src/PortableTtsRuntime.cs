using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace LanriRix.Maui;

sealed class PortableTtsRuntime : IPortableTtsRuntime
{
    /// <summary>
    /// Held in a static field so the delegate stays reachable while native code holds its function
    /// pointer; a delegate kept only by a local could be collected during GenerateStream.
    /// </summary>
    static readonly Native.PcmCallback PcmCallback = OnPcm;
    /// <summary>
    /// Native engine handle for the piper or kokoro engines, nint.Zero when neither is loaded.
    /// </summary>
    nint runtime;
    /// <summary>
    /// The assets currently active. Load returns early when the same assets are passed again, and
    /// the Generate methods use its Engine to choose between the pocket and native paths.
    /// </summary>
    VoiceAssets? loaded;
    readonly PocketTtsRuntime pocket = new PocketTtsRuntime(
        null,
        reason => PlaybackLog.Write("pocket.word-timing.unavailable", reason: reason));

    public void Load(VoiceAssets assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        if (loaded == assets)
            return;
        if (assets.Engine == "pocket")
        {
            // Releases any native handle and pocket state first, so only one engine is live. If
            // pocket.Load throws, loaded stays null.
            Dispose();
            pocket.Load(assets);
            loaded = assets;
            return;
        }
        if (assets.Engine != "piper" && assets.Engine != "kokoro")
            throw new InvalidOperationException("Motore vocale non supportato: " + assets.Engine);
        // File checks run before Dispose, so missing files throw while the previously loaded
        // engine stays usable. Voices is required only for kokoro.
        if (!File.Exists(assets.Model) || !File.Exists(assets.Tokens) ||
            !Directory.Exists(assets.Data) || (assets.Engine == "kokoro" && !File.Exists(assets.Voices)))
            throw new FileNotFoundException(UiText.VoiceFilesMissing);
        Dispose();
        // Voices is non-null here because File.Exists returned true for it above. Kokoro also
        // takes Language; piper takes only model, tokens and data.
        var created = assets.Engine == "kokoro"
            ? Native.CreateKokoro(assets.Model, assets.Tokens, assets.Data, assets.Voices!, assets.Language) : Native.Create(assets.Model, assets.Tokens, assets.Data);
        if (created == nint.Zero)
            throw new InvalidOperationException(UiText.SpeechFailed);
        // Fields are set only after creation succeeds. On failure, Dispose has already left
        // runtime at zero and loaded at null.
        runtime = created;
        loaded = assets;
    }

    public bool Generate(string text, int speakerId, Func<float[], int, int> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (loaded?.Engine == "pocket")
            return pocket.Generate(text, speakerId, callback);
        // The missing-engine check comes before the empty-text check, so whitespace text with no
        // engine still throws.
        if (runtime == nint.Zero)
            throw new InvalidOperationException(UiText.SpeechFailed);
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var context = new StreamContext(callback);
        // The GCHandle lets the static OnPcm recover this call's context from the nint passed
        // through native code.
        var handle = GCHandle.Alloc(context);
        try
        {
            var success = Native.GenerateStream(runtime, text, speakerId, PcmCallback, GCHandle.ToIntPtr(handle));
            // Rethrows an exception captured in OnPcm with its original stack trace, after the
            // native call has returned.
            context.Error?.Throw();
            // True only if native reported nonzero, the callback never returned 0, and at least
            // one chunk arrived. Example: a callback returning 0 on the first chunk sets
            // Cancelled, so the result is false.
            return success != 0 && !context.Cancelled && context.HasSamples;
        }
        catch (Exception ex)
        {
            // Any failure, including a rethrown callback error, tears down the runtime. Later
            // Generate calls then throw until Load runs again.
            PlaybackLog.WriteException("PortableTtsRuntime.cleanup.failed", ex, reason: nameof(Generate));
            try
            {
                Dispose();
            }
            catch (Exception cleanupEx)
            {
                PlaybackLog.WriteException("PortableTtsRuntime.cleanup.failed", cleanupEx, reason: nameof(Generate));
            }
            throw;
        }
        finally
        {
            // Freed on every path, once the native call can no longer invoke OnPcm with this
            // pointer.
            handle.Free();
        }
    }

    public bool GenerateWithWordTiming(string text, int speakerId, Func<float[], int, int> callback, Action<TtsWordBoundary> word)
    {
        // Non-pocket engines ignore the word callback, so no boundaries are reported.
        return loaded?.Engine == "pocket" ? pocket.GenerateWithWordTiming(text, speakerId, callback, word) : Generate(text, speakerId, callback);
    }

    public bool GenerateWithWordTiming(
        string text,
        int speakerId,
        Func<float[], int, int> callback,
        Action<TtsWordBoundary> word,
        Func<bool> timingActive)
    {
        // For non-pocket engines timingActive is ignored, as in the overload above.
        return loaded?.Engine == "pocket"
            ? pocket.GenerateWithWordTiming(text, speakerId, callback, word, timingActive)
            : Generate(text, speakerId, callback);
    }

    public bool PrepareWordTiming()
    {
        // False when nothing is loaded or the engine is not pocket.
        return loaded?.Engine == "pocket" && pocket.PrepareWordTiming();
    }

    /// <summary>
    /// Invoked by native code for each audio chunk. Returning 1 continues and 0 stops. Progress is
    /// not used.
    /// </summary>
    static int OnPcm(nint samples, int count, int sampleRate, float progress, nint pointer)
    {
        var context = (StreamContext)GCHandle.FromIntPtr(pointer).Target!;
        try
        {
            // Once cancelled, later chunks are dropped without calling the callback again.
            if (context.Cancelled)
                return 0;
            if (samples == nint.Zero || count <= 0 || sampleRate <= 0)
                throw new InvalidOperationException(UiText.SpeechFailed);
            var audio = new float[count];
            // Copies count floats into a managed array before handing them to the callback.
            Marshal.Copy(samples, audio, 0, count);
            context.HasSamples = true;
            // A callback result of 0 means stop. The flag then makes later chunks return 0 as
            // well.
            context.Cancelled = context.Callback(audio, sampleRate) == 0;
            return context.Cancelled ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Exceptions are stored rather than propagated through native frames; Generate
            // rethrows them after GenerateStream returns.
            PlaybackLog.WriteException("PortableTtsRuntime.caught", ex, reason: nameof(OnPcm));
            context.Error = ExceptionDispatchInfo.Capture(ex);
            context.Cancelled = true;
            return 0;
        }
    }

    public void Dispose()
    {
        // Fields are cleared before cleanup, so even if pocket.Dispose or the native destroy
        // throws, the object is left unloaded. Repeat calls skip the native destroy because old is
        // zero.
        var old = runtime;
        runtime = nint.Zero;
        loaded = null;
        try { pocket.Dispose(); }
        finally { if (old != nint.Zero) Native.Destroy(old); }
    }

    /// <summary>
    /// Per-call state shared between Generate and OnPcm through the GCHandle.
    /// </summary>
    sealed class StreamContext(Func<float[], int, int> callback)
    {
        public Func<float[], int, int> Callback { get; } = callback;
        public bool HasSamples { get; set; }
        public bool Cancelled { get; set; }
        public ExceptionDispatchInfo? Error { get; set; }
    }

    static class Native
    {
        /// <summary>
        /// Every wrapper below passes its native status through NativeSpeechStatus.Check. Strings
        /// are marshalled as UTF-8.
        /// </summary>
        const string Library = "LeggioPiper.dll";
        [DllImport(Library, EntryPoint = "leggio_piper_create_v3", CallingConvention = CallingConvention.Cdecl)]
        static extern nint CreateRaw([MarshalAs(UnmanagedType.LPUTF8Str)] string model, [MarshalAs(UnmanagedType.LPUTF8Str)] string tokens, [MarshalAs(UnmanagedType.LPUTF8Str)] string data, [MarshalAs(UnmanagedType.LPUTF8Str)] string provider, out int status);
        [DllImport(Library, EntryPoint = "leggio_kokoro_create_v3", CallingConvention = CallingConvention.Cdecl)]
        static extern nint CreateKokoroRaw([MarshalAs(UnmanagedType.LPUTF8Str)] string model, [MarshalAs(UnmanagedType.LPUTF8Str)] string tokens, [MarshalAs(UnmanagedType.LPUTF8Str)] string data, [MarshalAs(UnmanagedType.LPUTF8Str)] string voices, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [MarshalAs(UnmanagedType.LPUTF8Str)] string provider, out int status);
        [DllImport(Library, EntryPoint = "leggio_piper_generate_stream_v2", CallingConvention = CallingConvention.Cdecl)]
        static extern int GenerateStreamRaw(nint tts, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, int speakerId, PcmCallback callback, nint context);
        [DllImport(Library, EntryPoint = "leggio_piper_destroy_v2", CallingConvention = CallingConvention.Cdecl)]
        static extern int DestroyRaw(nint tts);
        internal static nint Create(string model, string tokens, string data)
        {
            // The execution provider comes from SherpaRuntimeConfiguration, and the status is
            // checked before the handle is returned.
            var result = CreateRaw(model, tokens, data, SherpaRuntimeConfiguration.Provider(), out var status);
            NativeSpeechStatus.Check(status);
            return result;
        }
        internal static nint CreateKokoro(string model, string tokens, string data, string voices, string language)
        {
            var result = CreateKokoroRaw(model, tokens, data, voices, language, SherpaRuntimeConfiguration.Provider(), out var status);
            NativeSpeechStatus.Check(status);
            return result;
        }
        internal static int GenerateStream(nint tts, string text, int speakerId, PcmCallback callback, nint context)
        {
            // The same int serves as the status checked here and the value Generate treats as
            // success when nonzero.
            var result = GenerateStreamRaw(tts, text, speakerId, callback, context);
            NativeSpeechStatus.Check(result);
            return result;
        }
        internal static void Destroy(nint tts) => NativeSpeechStatus.Check(DestroyRaw(tts));
        /// <summary>
        /// Cdecl must match the native exports, or the stack is unbalanced on each chunk.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int PcmCallback(nint samples, int count, int sampleRate, float progress, nint context);
    }
}
