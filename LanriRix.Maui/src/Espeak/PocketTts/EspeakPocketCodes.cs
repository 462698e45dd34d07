/*
 * Rewrites codes, acronyms, name initials, ISBNs and numbers in text meant for speech, using a
 * bundled native eSpeak Pocket library that is loaded once on first use. The scanning methods read
 * PreparedSpeechText.Spoken, copy untouched spans into a builder and record one SpeechTextEdit per
 * replacement as source start, source length, output start and output length. All but the
 * grouped-ISBN pass chain their result onto the input with Then. Each scan skips matches that
 * overlap web-address ranges from PocketWebAddresses. After loading, native calls run under the
 * Gate lock, and the rewrite, acronym and number lookups share one cache in which an empty string
 * records "no result".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Espeak.PocketTts
{
    /// <summary>
    /// All state is static: one lazily loaded native engine, one lock and one lookup cache.
    /// </summary>
    static internal class EspeakPocketCodes
    {
        /// <summary>
        /// Every DllImport below binds to this library name.
        /// </summary>
        const string PackagedLibrary = "EspeakPocket";

        static bool IsFallbackAcronym(string key, string language, bool grouped)
        {
            // The && clause binds tighter than ||, so a key qualifies if it is grouped, or listed
            // as spelled, or is longer than one letter, not an ordinary word, has no A, E, I, O or
            // U, and is not made only of Roman-numeral letters. For example, "BBC" passes the last
            // test, "NATO" fails it on its vowels, and "CD" fails it because C and D are both
            // Roman letters.
            return grouped || AcronymProfiles.IsSpelled(language, key) ||
                   key.Length > 1 && !AcronymProfiles.IsOrdinaryWord(language, key) &&
                   !key.Any("AEIOU".Contains) && !key.All("IVXLCDM".Contains);
        }

        // Candidate contexts are a prefilter only.
        static readonly Regex NameInitials = new Regex(
            @"(?<![\p{L}\p{M}\p{N}_])(?:(?<initial>[\p{Lu}]\p{M}*\.)[ \t]*){1,8}(?=[\p{Lu}][\p{L}\p{M}'’\-]+\b)",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        internal static void RequireAvailable(string language)
        {
            // The engine check is fixed to "pocket", so this throws only for unsupported
            // languages, or for Italian when Italian pronunciation is turned off.
            if (!Handles(language, "pocket"))
                throw new InvalidOperationException($"Unsupported Pocket listening language: {language}.");
            // Reading Engine.Value forces the native library to load now, so a failed load
            // surfaces here. A Lazy built from a factory in its default mode caches the exception
            // and rethrows it on each later access.
            _ = Engine.Value;
        }

        // Candidate codes are not authoritative.
        static readonly Regex Codes = new Regex(@"(?<![\p{L}\p{M}\p{N}_])(?:(?<isbn>ISBN-(?:10|13))|(?<compound>(?=(?:[A-Za-z0-9]+[-/])*(?=[A-Za-z0-9]*[A-Za-z])(?=[A-Za-z0-9]*[0-9])[A-Za-z0-9]+(?![A-Za-z0-9]))[A-Za-z0-9]+(?:[-/][A-Za-z0-9]+)+)|(?<dotted>(?:[A-Z]\.[ \t]*)+[A-Z]\.?|(?:[A-Za-z]\.)+[A-Za-z]\.?)|(?<spaced>(?:[A-Z][ \t]+){1,7}[A-Z]|(?:[B-Db-dF-Hf-hJ-Nj-nP-Tp-tV-Zv-z][ \t]+){1,7}[A-Za-z])|[A-Za-z0-9]{1,64})(?![\p{L}\p{M}\p{N}_])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        // These cache entries are read and written under the same lock as
        // every native call.
        static readonly Dictionary<string, string> Rewrites = new(StringComparer.Ordinal);

        static string NativeText(Native native, string token, string language)
        {
            // The cache check and the native call sit under one lock, so the cache never sees a
            // half-written entry and no two threads enter the native library at once.
            lock (Gate)
            {
                // The ":alias:" segment keeps these entries apart from acronym and number results
                // in the shared dictionary.
                var rewriteKey = language + ":alias:" + token;
                if (Rewrites.TryGetValue(rewriteKey, out var rewrittenText))
                    return rewrittenText;
                var bytes = new byte[2048];
                // A negative status is an error, zero means the token is returned unchanged, and a
                // positive status means the buffer holds NUL-terminated UTF-8 text.
                var status = native.Rewrite(token, language, bytes, bytes.Length);
                if (status < 0)
                    throw new InvalidOperationException($"eSpeak Pocket rewrite failed: status={status}, language={language}, length={token.Length}.");
                rewrittenText = status == 0 ? token : Encoding.UTF8.GetString(bytes, 0, Array.IndexOf<byte>(bytes, 0));
                // The cache is bounded by dropping every entry, of all kinds, once it reaches 8192
                // entries, and not by evicting single entries.
                if (Rewrites.Count >= 8192)
                    Rewrites.Clear();
                Rewrites[rewriteKey] = rewrittenText;
                return rewrittenText;
            }
        }

        static string ApprovedAcronym(Native native, string key, string language)
        {
            lock (Gate)
            {
                // A missing acronym is cached as an empty string, so a repeated miss does not call
                // the native library again.
                var rewriteKey = language + ":acronym:" + key;
                if (Rewrites.TryGetValue(rewriteKey, out var cached))
                    return cached.Length == 0 ? null : cached;
                var bytes = new byte[256];
                var status = native.Acronym(key, language, bytes, bytes.Length);
                if (status < 0)
                    throw new InvalidOperationException($"eSpeak Pocket acronym lookup failed: status={status}, language={language}, length={key.Length}.");
                // Status zero means no approved spoken form exists for this key.
                var result = status == 0 ? "" : Encoding.UTF8.GetString(bytes, 0, Array.IndexOf<byte>(bytes, 0));
                if (Rewrites.Count >= 8192)
                    Rewrites.Clear();
                Rewrites[rewriteKey] = result;
                return result.Length == 0 ? null : result;
            }
        }

        // Exact unique dictionary keys are rewritten by eSpeak itself. Call this
        // only for one token, never for the whole article.
        internal static string DictionaryToken(string token, string language)
        {
            // Languages this class does not handle pass through untouched, and so does any text
            // when the engine fails, because the catch below returns the input.
            if (!Handles(language, "pocket")) return token;
            var native = Engine.Value;
            // The caller's locale is first mapped to the native language name, for example "en_GB"
            // to "en".
            try { return NativeText(native, token, NativeLanguage(language)); }
            catch (Exception exception)
            {
                PocketFrontend.Report("EspeakPocketCodes.dictionary-token", exception);
                return token;
            }
        }

        internal static PreparedSpeechText PrepareParagraph(PreparedSpeechText prepared, string language, string engine, bool accentsOnly = false, bool preserveSpelling = false, bool numericSyntaxOnly = false, bool applyAccents = true, List<(int, int)> explicitRanges = null)
        {
            // Inputs are not validated further: an unhandled language or engine returns the input
            // as it is.
            if (!Handles(language, engine)) return prepared;
            var source = prepared.Spoken;
            var italian = LanguageCode(language) == "it";
            // The option mask depends on the mode. preserveSpelling gives 0, numericSyntaxOnly
            // gives 32|64, and accentsOnly gives 1 for Italian and 0 otherwise. The full mode
            // gives 2|8|16|128, plus 4 and, when applyAccents is set, 1 for Italian.
            var options = preserveSpelling ? 0 :
                numericSyntaxOnly ? 32 | 64 :
                accentsOnly ? italian ? 1 : 0 : 2 | 8 | 16 | 128 | (italian ? 4 | (applyAccents ? 1 : 0) : 0);
            // A zero mask returns early except under preserveSpelling, which still goes to the
            // native call. Text holding a NUL is skipped because the native side takes
            // NUL-terminated strings and would stop there. For example, accents-only German has a
            // mask of 0 and comes back unchanged.
            if ((!preserveSpelling && options == 0) || source.Length == 0 || source.Contains('\0'))
                return prepared;
            var native = Engine.Value;
            try
            {
                // Explicit ranges take priority over the default. Under preserveSpelling the
                // default is no protected ranges; otherwise web addresses are protected.
                var protectedRanges = explicitRanges ?? (preserveSpelling ? [] : PocketWebAddresses.Ranges(source));
                // The ranges are flattened into start/end pairs. The array keeps at least one slot
                // so the native side always gets a non-empty buffer, even when the count passed is
                // zero.
                var flatProtectedRanges = new int[Math.Max(1, checked(protectedRanges.Count * 2))];
                for (var index = 0; index < protectedRanges.Count; index++)
                {
                    flatProtectedRanges[index * 2] = protectedRanges[index].Item1;
                    flatProtectedRanges[index * 2 + 1] = protectedRanges[index].Item2;
                }
                var sourceUtf8Length = Encoding.UTF8.GetByteCount(source);
                // Edit slots start at the smaller of the text length and 32, with four ints per
                // edit. A 10-character paragraph therefore starts with 10 slots and 40 ints.
                var capacity = Math.Min(source.Length, 32);
                var output = new byte[checked(sourceUtf8Length + 256)];
                var editValues = new int[capacity * 4];
                int count;
                string recovered;
                lock (Gate)
                {
                    while (true)
                    {
                        // A status of -4 makes the loop retry with the output buffer doubled and
                        // the edit capacity doubled, but never above the source length. The
                        // checked arithmetic turns overflow into an exception instead of a wrapped
                        // size.
                        count = native.Prepare(source, NativeLanguage(language), output, output.Length, editValues, capacity, flatProtectedRanges, protectedRanges.Count, options);
                        if (count != -4) break;
                        Array.Resize(ref output, checked(output.Length * 2));
                        capacity = Math.Min(source.Length, checked(capacity * 2));
                        Array.Resize(ref editValues, checked(capacity * 4));
                    }
                    // A count above the capacity that was offered is rejected along with negative
                    // statuses. The native error text is attached only for -5 and -2.
                    if (count < 0 || count > capacity)
                    {
                        var cause = (count == -5 || count == -2) ? Marshal.PtrToStringUTF8(native.LastError()) : null;
                        throw new InvalidOperationException($"eSpeak Pocket paragraph failed: status={count}, language={language}, length={source.Length}, cause={cause}.");
                    }
                    // The last-error text is read while still holding the lock, so it belongs to
                    // this call. A non-empty value on success is reported as a recovered problem,
                    // and the output is still used.
                    recovered = Marshal.PtrToStringUTF8(native.LastError());
                }
                if (!string.IsNullOrEmpty(recovered))
                    PocketFrontend.Report("EspeakPocketCodes.paragraph", new InvalidOperationException($"eSpeak Pocket paragraph capture recovered: language={language}, length={source.Length}; cause={recovered}."));
                if (count == 0) return prepared;
                // The output is read up to its first NUL byte.
                var spoken = Encoding.UTF8.GetString(output, 0, Array.IndexOf<byte>(output, 0));
                var edits = new SpeechTextEdit[count];
                // Each edit is read as four consecutive ints, in the same order the managed passes
                // below use for SpeechTextEdit: source start, source length, output start and
                // output length.
                for (var index = 0; index < count; index++)
                    edits[index] = new SpeechTextEdit(editValues[index * 4], editValues[index * 4 + 1], editValues[index * 4 + 2], editValues[index * 4 + 3]);
                // The new edits index into the current spoken text, so they are chained onto the
                // earlier preparation through Then.
                return prepared.Then(new PreparedSpeechText(source, spoken, edits));
            }
            catch (Exception exception)
            {
                // Unlike the single-token lookups, paragraph failures are reported and then
                // rethrown instead of swallowed.
                PocketFrontend.Report("EspeakPocketCodes.paragraph", exception);
                throw;
            }
        }

        /// <summary>
        /// This passes accentsOnly and applyAccents as true, so the mask is 1 for Italian and 0 for
        /// every other language. Non-Italian text therefore comes back unchanged.
        /// </summary>
        internal static PreparedSpeechText ApplyAccents(PreparedSpeechText prepared, string language, string engine, List<(int, int)> protectedRanges = null)
            => PrepareParagraph(prepared, language, engine, true, false, false, true, protectedRanges);

        /// <summary>
        /// Only the part before the first '-' or '_' is kept, lowercased. For example, "pt_BR"
        /// gives "pt".
        /// </summary>
        static string LanguageCode(string language)
            => language.Split('-', '_')[0].ToLowerInvariant();

        static string NativeLanguage(string language)
        {
            // A few regional variants keep their region. Every other locale falls back to the bare
            // language, so "de-AT" becomes "de", "en-GB" becomes "en" and "pt_BR" becomes "pt-br".
            var normalized = language.Replace('_', '-').ToLowerInvariant();
            return normalized switch
            {
                "pt-br" => "pt-br",
                "pt-pt" => "pt",
                "en-us" => "en-us",
                "en-gb" => "en",
                "fr-be" => "fr-be",
                "fr-ch" => "fr-ch",
                _ => LanguageCode(normalized)
            };
        }

        /// <summary>
        /// The "is ... or ..." pattern binds first, so this needs the "pocket" engine, one of the
        /// seven listed languages, and, for Italian only, the pronunciation setting.
        /// </summary>
        internal static bool Handles(string language, string engine)
            => engine == "pocket" && LanguageCode(language) is "it" or "en" or "es" or "fr" or "de" or "pt" or "nl" &&
               (LanguageCode(language) != "it" || PocketFrontend.ItalianPronunciationEnabled);

        static Native Load()
        {
            try
            {
                // The bundled data directory is passed to the native initializer. A result of zero
                // or less is treated as failure, and the native error text is added to the
                // message.
                if (PackagedInitialize(PocketFrontend.BundledDataDirectory()) <= 0)
                    throw new InvalidOperationException("Bundled eSpeak Pocket initialization failed: " + Marshal.PtrToStringUTF8(PackagedLastError()));
                // The static extern methods become delegates here. Number and Acronym reuse the
                // Rewrite signature, and the handle is zero.
                return new Native(0, PackagedClassify, PackagedRewrite, PackagedNumber, PackagedAcronym, PackagedPrepare, PackagedLastError);
            }
            catch (Exception exception)
            {
                PocketFrontend.Report("EspeakPocketCodes.initialize", exception);
                throw;
            }
        }

        /// <summary>
        /// This one lock serializes the native calls and the Rewrites cache.
        /// </summary>
        static readonly object Gate = new();
        /// <summary>
        /// Load runs at most once, on the first access to Value.
        /// </summary>
        static readonly Lazy<Native> Engine = new(Load);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Initialize([MarshalAs(UnmanagedType.LPUTF8Str)] string data);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_initialize", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedInitialize([MarshalAs(UnmanagedType.LPUTF8Str)] string data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr LastError();
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_last_error", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PackagedLastError();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Classify([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] mask, int capacity);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_classify", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedClassify([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] mask, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Rewrite([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_rewrite", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedRewrite([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_number", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedNumber([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_acronym", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedAcronym([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Prepare([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity, [Out] int[] edits, int editCapacity, [In] int[] protectedRanges, int protectedCount, int options);
        [DllImport(PackagedLibrary, EntryPoint = "espeak_pocket_prepare", CallingConvention = CallingConvention.Cdecl)]
        static extern int PackagedPrepare([MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, [Out] byte[] output, int capacity, [Out] int[] edits, int editCapacity, [In] int[] protectedRanges, int protectedCount, int options);
        /// <summary>
        /// This bundles the native entry points so that callers take them from the loaded engine
        /// instead of calling the externs directly.
        /// </summary>
        sealed record Native(IntPtr Handle, Classify Classify, Rewrite Rewrite, Rewrite Number, Rewrite Acronym, Prepare Prepare, LastError LastError);

        internal static PreparedSpeechText PrepareGroupedIsbn(PreparedSpeechText source, string language, List<(int, int)> addresses)
        {
            // Only Italian uses this pass; other languages return the source unchanged.
            if (LanguageCode(language) != "it") return source;
            var text = source.Spoken;
            var output = new StringBuilder(text.Length);
            var edits = new List<SpeechTextEdit>();
            var copied = 0;
            // The cursor carries over between matches, which arrive in text order, so each overlap
            // test can continue from where the previous one stopped.
            var addressCursor = 0;
            try
            {
                foreach (Match match in GroupedIsbn.Matches(text))
                {
                    if (PocketWebAddresses.Intersects(addresses, match.Index, match.Index + match.Length, ref addressCursor)) continue;
                    var code = match.Groups["code"];
                    var groups = IsbnGroups.Matches(code.Value);
                    // Groups count a check character X as one, so the digits and X must total 10
                    // or 13. "ISBN 88-04-12345-6" has groups 88, 04, 12345 and 6, which give 10.
                    if (groups.Sum(group => group.Length) is not (10 or 13)) continue;
                    var label = match.Groups["label"];
                    // Any group whose number conversion comes back null or empty skips the whole
                    // match, leaving it as written.
                    var spoken = groups.Select(group => group.Value is "X" or "x" ? "ics" : Number(group.Value, language)).ToArray();
                    if (spoken.Any(string.IsNullOrEmpty)) continue;
                    // This appends the untouched text since the last edit, records the edit at the
                    // builder's current length and moves copied past the replaced span. Edits must
                    // therefore be added in increasing source order.
                    void Replace(int start, int length, string replacement)
                    {
                        output.Append(text, copied, start - copied);
                        edits.Add(new SpeechTextEdit(start, length, output.Length, replacement.Length));
                        output.Append(replacement);
                        copied = start + length;
                    }
                    // The label is spoken through the native dictionary rewrite of "ISBN",
                    // whatever its case in the text.
                    Replace(label.Index, label.Length, DictionaryToken("ISBN", language));
                    for (var index = 0; index < groups.Count; index++)
                    {
                        var group = groups[index];
                        var start = code.Index + group.Index;
                        // The gap before each group becomes ", ". For the first group, that gap is
                        // the whitespace or colon after the label. Later gaps are the dash
                        // characters between groups.
                        Replace(copied, start - copied, ", ");
                        Replace(start, group.Length, spoken[index]);
                    }
                }
            }
            catch (RegexMatchTimeoutException exception)
            {
                // A regex timeout discards any partial output and returns the source unchanged.
                PocketFrontend.Report("EspeakPocketCodes.grouped-isbn", exception);
                return source;
            }
            // Unlike the other passes, this returns a fresh PreparedSpeechText instead of chaining
            // with Then. Callers get edits that index into this text only.
            if (edits.Count == 0) return source;
            output.Append(text, copied, text.Length - copied);
            return new PreparedSpeechText(text, output.ToString(), edits.ToArray());
        }

        /// <summary>
        /// This matches a case-insensitive label, then whitespace or a colon, then a code of four
        /// or five dash-separated groups. The groups are 1 to 7 digits, and the last one is a
        /// single digit or X. ASCII and Unicode hyphen and dash characters all count as separators.
        /// The lookahead rejects a code followed by a letter, digit, underscore or dash.
        /// </summary>
        static readonly Regex GroupedIsbn = new Regex(@"(?<![\p{L}\p{N}_])(?<label>(?i:ISBN))(?:\s+|\s*:\s*)(?<code>[0-9]{1,7}(?:[-‐‑‒–][0-9]{1,7}){2,3}[-‐‑‒–][0-9Xx])(?![\p{L}\p{N}_\-‐‑‒–])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        static readonly Regex IsbnGroups = new Regex("[0-9]+|[Xx]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// This returns null for unhandled languages, for an empty native result and for any
        /// failure. The failure is reported, never thrown.
        /// </summary>
        internal static string Number(string token, string language)
        {
            if (!Handles(language, "pocket")) return null;
            var native = Engine.Value;
            try
            {
                lock (Gate)
                {
                    var nativeLanguage = NativeLanguage(language);
                    // The key uses the native language name, so "en-US" and "en_us" share entries.
                    var rewriteKey = nativeLanguage + ":number:" + token;
                    if (Rewrites.TryGetValue(rewriteKey, out var cached))
                        return cached.Length == 0 ? null : cached;
                    // The output buffer is 8192 bytes, larger than the other lookups use.
                    var bytes = new byte[8192];
                    var status = native.Number(token, nativeLanguage, bytes, bytes.Length);
                    if (status < 0)
                        throw new InvalidOperationException($"eSpeak Pocket number failed: status={status}, language={nativeLanguage}, length={token.Length}; cause={Marshal.PtrToStringUTF8(native.LastError())}.");
                    var result = status == 0 ? "" : Encoding.UTF8.GetString(bytes, 0, Array.IndexOf<byte>(bytes, 0));
                    if (Rewrites.Count >= 8192) Rewrites.Clear();
                    Rewrites[rewriteKey] = result;
                    return result.Length == 0 ? null : result;
                }
            }
            catch (Exception exception)
            {
                PocketFrontend.Report("EspeakPocketCodes.number", exception);
                return null;
            }
        }

        internal static PreparedSpeechText PrepareNameInitials(PreparedSpeechText source, string language)
        {
            try
            {
                // No Handles check is made here, so loading the engine happens inside the try. A
                // load failure is reported and rethrown.
                var text = source.Spoken; var native = Engine.Value; var nativeLanguage = NativeLanguage(language);
                var addresses = PocketWebAddresses.Ranges(text); var addressCursor = 0;
                var copied = 0; var output = new StringBuilder(text.Length);
                var edits = new List<SpeechTextEdit>();
                // The regex finds one to eight uppercase letters, each followed by a period, that
                // sit right before a capitalized word. An example is "J. R. Tolkien".
                foreach (Match match in NameInitials.Matches(text))
                {
                    if (PocketWebAddresses.Intersects(addresses, match.Index, match.Index + match.Length, ref addressCursor)) continue;
                    var initials = match.Groups["initial"].Captures;
                    // Each initial must be exactly an ASCII letter plus a period. A combining mark
                    // lengthens the capture, so such a match is skipped whole.
                    if (initials.Any(initial => initial.Value.Length != 2 || !char.IsAsciiLetter(initial.Value[0]))) continue;
                    var abbreviation = string.Concat(initials.Select(c => c.Value[..^1]));
                    // The letters are passed as a possible Roman numeral when all of them are
                    // Roman letters. "I. V." at the start of a line is then not treated as a name.
                    if (!HasNameContext(text, match.Index, abbreviation.All("IVXLCDM".Contains))) continue;
                    var lang = LanguageCode(language);
                    // A run of two or more initials is left as written when it forms an approved
                    // acronym, a spelled acronym or a known profile word. The profile-word check
                    // is skipped for Italian.
                    var approvedAbbreviation = initials.Count > 1 && (ApprovedAcronym(native, abbreviation, nativeLanguage) is not null
                        || AcronymProfiles.IsSpelled(lang, abbreviation) || lang != "it" && AcronymProfiles.Profiles.Value[lang].Words.ContainsKey(abbreviation));
                    if (approvedAbbreviation) continue;
                    foreach (Capture initial in initials)
                    {
                        // The period is dropped, and only the bare letter goes to the native
                        // rewrite.
                        var letter = NativeText(native, initial.Value[..^1], nativeLanguage);
                        output.Append(text, copied, initial.Index - copied);
                        // A space is added when the initial directly follows a period. In "J.R.
                        // Smith", the R gets a leading space so it does not join the J.
                        var needsSeparateDot = initial.Index > 0 && text[initial.Index - 1] == '.';
                        if (needsSeparateDot)
                            letter = " " + letter;
                        // An explicit separator prevents adhesion to the
                        // following name.
                        var insertedEnd = initial.Index + initial.Length;
                        // Only the last initial can get a trailing space, and only when a letter
                        // follows directly. "J.R.Tolkien" therefore becomes the two letters, a
                        // space and "Tolkien".
                        if (initial.Index == initials[^1].Index && insertedEnd < text.Length && char.IsLetter(text[insertedEnd]))
                            letter += " ";
                        // The initial's period is replaced together with the
                        // letter, so eSpeak does not speak it as "dot".
                        edits.Add(new SpeechTextEdit(initial.Index, initial.Length, output.Length, letter.Length));
                        output.Append(letter);
                        copied = initial.Index + initial.Length;
                    }
                }
                if (edits.Count == 0) return source;
                output.Append(text, copied, text.Length - copied);
                return source.Then(new PreparedSpeechText(text, output.ToString(), edits.ToArray()));
            }
            catch (Exception exception)
            {
                PocketFrontend.Report("EspeakPocketCodes.name-initials", exception);
                throw;
            }
        }

        static bool HasNameContext(string text, int start, bool possibleRomanNumeral)
        {
            // This skips spaces and tabs backwards from the match start to find the character
            // before it.
            var end = start - 1;
            while (end >= 0 && text[end] is '\t' or ' ') end--;
            // At the start of the text, after a line break, or after an opening quote or
            // parenthesis, initials count as a name unless they could be a Roman numeral.
            if (end < 0 || text[end] is '\r' or '\n' or '"' or '(' or '«' or '“')
                return !possibleRomanNumeral;
            var tokenEnd = end + 1;
            // This collects the preceding run of letters and non-spacing marks. Any other
            // character, such as a comma, leaves an empty token, which matches no title and
            // returns false.
            while (end >= 0 && (char.IsLetter(text[end]) || char.GetUnicodeCategory(text[end]) == UnicodeCategory.NonSpacingMark))
                end--;
            // `Doctor`, `Missis` and Italian `signor`/`dottor` precede name
            // initials.
            var tokenStart = end + 1;
            var token = text.AsSpan(tokenStart, tokenEnd - tokenStart);
            // The title words are case-sensitive and are sorted by length first, then first
            // character, before any full comparison. For example, "Doctor J. Smith" qualifies, and
            // "met J. Smith" does not.
            return token.Length switch
            {
                6 => token[0] == 'M' && (token.SequenceEqual("Mister") || token.SequenceEqual("Missis") || token.SequenceEqual("Missus")) ||
                     token[0] == 'D' && token.SequenceEqual("Doctor") ||
                     token[0] == 'd' && token.SequenceEqual("dottor") ||
                     token[0] == 's' && token.SequenceEqual("signor"),
                9 => token[0] == 'p' && token.SequenceEqual("professor") || token[0] == 'P' && token.SequenceEqual("Professor"),
                2 => token.SequenceEqual("Ms"),
                _ => false
            };
        }

        /// <summary>
        /// The public entry runs the core without paragraph-fallback behavior.
        /// </summary>
        static internal PreparedSpeechText Apply(PreparedSpeechText prepared, string language, string engine) => ApplyCore(prepared, language, engine);

        internal static PreparedSpeechText ApplyCore(PreparedSpeechText prepared, string language, string engine, bool paragraphFallback = false)
        {
            if (!Handles(language, engine)) return prepared;
            var native = Engine.Value;
            try
            {
                // Three language forms are used here. lang picks profiles and letter names, locale
                // picks letter names, and nativeLanguage goes to the native calls.
                var lang = LanguageCode(language); var locale = language.Replace('_', '-');
                var nativeLanguage = NativeLanguage(language);
                var text = prepared.Spoken; var output = new StringBuilder(text.Length);
                var edits = new List<SpeechTextEdit>(); var copied = 0;
                var addresses = PocketWebAddresses.Ranges(text); var addressCursor = 0;
                // Codes tries its alternatives in order: an ISBN-10 or ISBN-13 label, a compound
                // of letter-and-digit parts joined by - or /, a dotted initialism, a spaced run of
                // single letters, and finally any alphanumeric run of 1 to 64 characters.
                foreach (Match match in Codes.Matches(text))
                {
                    if (PocketWebAddresses.Intersects(addresses, match.Index, match.Index + match.Length, ref addressCursor)) continue;
                    // An ISBN-10/ISBN-13 label standing as its own token is
                    // spoken with its number; otherwise it is left as written.
                    if (match.Groups["isbn"].Success)
                    {
                        // The label is rewritten only when it stands alone, with whitespace, a
                        // quote or a parenthesis before it, and whitespace, a closing quote or
                        // parenthesis, '.' or ':' after it. It is spoken as the rewritten "ISBN"
                        // plus the number after the "ISBN-" prefix, 10 or 13.
                        if ((match.Index == 0 || char.IsWhiteSpace(text[match.Index - 1]) ||
                            text[match.Index - 1] is '"' or '(') &&
                            (match.Index + match.Length == text.Length || char.IsWhiteSpace(text[match.Index + match.Length]) || text[match.Index + match.Length] is '"' or ')' or '.' or ':') &&
                            Number(match.Value[5..], language) is { } code)
                        {
                            var label = NativeText(native, "ISBN", nativeLanguage);
                            var spokenIsbn = label + " " + code;
                            output.Append(text, copied, match.Index - copied);
                            edits.Add(new SpeechTextEdit(match.Index, match.Length, output.Length, spokenIsbn.Length));
                            output.Append(spokenIsbn);
                            copied = match.Index + match.Length;
                        }
                        continue;
                    }
                    // For dotted or spaced forms, only the ASCII letters are kept. "U. S. A." and
                    // "U S A" both give "USA".
                    var headingInitialism = match.Groups["dotted"].Success || match.Groups["spaced"].Success;
                    var raw = headingInitialism ? string.Concat(match.Value.Where(char.IsAsciiLetter)) : match.Value;
                    if (raw.Length > 64) continue;
                    // A digits-only match is left unchanged by this pass.
                    if (raw.All(char.IsAsciiDigit)) continue;
                    // In paragraph fallback, a bare run of Roman-numeral letters such as "XIV" is
                    // left alone unless the native side approves it as an acronym.
                    if (paragraphFallback && !headingInitialism && raw.Length > 1 && raw.All(c => "IVXLCDM".Contains(c)) && ApprovedAcronym(native, raw, nativeLanguage) is null) continue;
                    if (!headingInitialism)
                    {
                        // Exponent e/E is arithmetic syntax in a scientific
                        // quantity, not an initialism. Heading initialisms keep
                        // their dotted/spaced atoms and remain spellable.
                        var exponent = raw.AsSpan().IndexOfAny('e', 'E');
                        // A token like "3e8" is skipped. "e5" is not, because the exponent letter
                        // must come after at least one digit and before at least one more.
                        if (exponent > 0 && exponent < raw.Length - 1 && raw[..exponent].All(char.IsAsciiDigit) && raw[(exponent + 1)..].All(char.IsAsciiDigit)) continue;
                    }
                    // A currency's uppercase alphabetic tail is not an acronym.
                    if (SpeechQuantity.IsCurrencyInAmount(text, match.Index, match.Length)) continue;
                    // The match is widened to its whitespace-bounded token, and outer punctuation
                    // is trimmed off. The resulting commonToken serves only as context for the
                    // skip tests that follow; the match itself is still what gets replaced.
                    var tokenStart = match.Index;
                    while (tokenStart > 0 && !char.IsWhiteSpace(text[tokenStart - 1]))
                        tokenStart--;
                    var tokenEnd = match.Index + match.Length;
                    while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd]))
                        tokenEnd++;
                    var commonToken = text.AsSpan(tokenStart, tokenEnd - tokenStart).Trim(".,;:!?\"()");
                    // Inside an Italian token such as "dell'ONU", the match starts after the token
                    // start. The elided article before the apostrophe is stripped when it is in
                    // the list, so the apostrophe test further down does not skip the acronym.
                    if (lang == "it" && match.Index > tokenStart && (headingInitialism || match.Groups["compound"].Success || raw.All(char.IsAsciiLetterUpper)) &&
                        commonToken.IndexOfAny('\'', '’') is var apostrophe && apostrophe > 0)
                    {
                        var elision = commonToken[..apostrophe];
                        // Only the articulated beginning is a word guard.
                        // `AIE'S...` remains one complete acronym, while
                        // `un'AIE...` is an article glued to an uppercase
                        // standards body.
                        if (elision is "l" or "L" or "un" or "all" or "dall" or "dell" or "nell" or "sull")
                            commonToken = commonToken[(apostrophe + 1)..];
                    }
                    // Matching quote pairs that wrap the token are peeled off repeatedly, as long
                    // as at least two characters remain.
                    while (commonToken.Length >= 2 &&
                           (commonToken[0], commonToken[^1]) is ('\'', '\'') or ('‘' or '’', '’') or ('“', '”') or ('«', '»'))
                        commonToken = commonToken[1..^1];
                    // Web-address syntax is left as written.
                    if (commonToken.Contains('@') || commonToken.Contains("://", StringComparison.Ordinal) ||
                        commonToken.Contains("www.", StringComparison.OrdinalIgnoreCase) || commonToken.Contains('_') ||
                        commonToken.Contains('=') || commonToken.Contains('+') || commonToken.Contains(':')) continue;
                    // Only heading initialisms may be dotted; ordinary
                    // decimal, IP, version and URL fragments are skipped.
                    if (!headingInitialism && commonToken.Contains('.')) continue;
                    // Superscripts, '^', '&' and any apostrophe left in the token skip it. An
                    // Italian token keeps its apostrophe unless its article was stripped above.
                    if (commonToken.Contains('²') || commonToken.Contains('³') || commonToken.Contains('^') || commonToken.Contains('&') || commonToken.Contains('\'') || commonToken.Contains('’')) continue;
                    string replacement;
                    // Codes mixing letters and digits are rendered part by part.
                    if (raw.Any(char.IsAsciiDigit))
                        replacement = RenderMixedCode(native, raw, language, lang, nativeLanguage, paragraphFallback);
                    else
                    {
                        // A period right after a plain match is tried as part of the dictionary
                        // key, as in "etc.", because some entries include it.
                        var needsAcronymFullStop = !headingInitialism &&
                            match.Index + match.Length < text.Length && text[match.Index + match.Length] == '.';
                        var acronymKey = raw + (needsAcronymFullStop ? "." : "");
                        var uppercaseKey = raw.ToUpperInvariant();
                        // Approved acronyms are looked up only for heading initialisms or for
                        // tokens already in uppercase. Mixed-case words go straight to the
                        // dictionary rewrite.
                        var acronym = headingInitialism || raw == uppercaseKey ? ApprovedAcronym(native, uppercaseKey, nativeLanguage) : null;
                        replacement = acronym ?? NativeText(native, acronymKey, nativeLanguage);
                        // When the rewrite echoes the key back, an all-uppercase token that had
                        // its period tried is retried without it. Otherwise the raw letters are
                        // kept.
                        if (acronym is null && replacement == acronymKey)
                            replacement = needsAcronymFullStop && raw.All(char.IsAsciiLetterUpper)
                                ? NativeText(native, raw, nativeLanguage) : raw;
                        var isAutoSpelled = replacement.Equals(raw, StringComparison.OrdinalIgnoreCase);
                        // If nothing resolved and the result is just the letters again, a
                        // qualifying uppercase key is spelled out. For example, "BBC" becomes the
                        // three letter names joined by spaces.
                        if (acronym is null && isAutoSpelled && (headingInitialism || raw == uppercaseKey) && IsFallbackAcronym(uppercaseKey, lang, headingInitialism))
                            replacement = string.Join(' ', uppercaseKey.Select(c => AcronymProfiles.LetterName(c, lang, locale)));
                        if (replacement == raw && !headingInitialism) continue;
                        if (match.Groups["dotted"].Success && match.Value.EndsWith('.'))
                        {
                            // A dotted initialism keeps its final period at the
                            // end of a sentence.
                            var endOfResolvedMatch = match.Index + match.Length;
                            while (endOfResolvedMatch < text.Length && char.IsWhiteSpace(text[endOfResolvedMatch])) endOfResolvedMatch++;
                            // The match has consumed the final period, so it is put back when the
                            // next non-space character is uppercase or the text ends there.
                            if (endOfResolvedMatch == text.Length || char.IsUpper(text[endOfResolvedMatch]))
                                replacement += ".";
                        }
                    }
                    // A result equal to the bare letters leaves the original match, dots and
                    // spaces included, as written.
                    if (replacement == raw) continue;
                    output.Append(text, copied, match.Index - copied);
                    edits.Add(new SpeechTextEdit(match.Index, match.Length, output.Length, replacement.Length));
                    output.Append(replacement);
                    copied = match.Index + match.Length;
                }
                if (edits.Count == 0) return prepared;
                output.Append(text, copied, text.Length - copied);
                return prepared.Then(new PreparedSpeechText(text, output.ToString(), edits.ToArray()));
            }
            catch (Exception exception)
            {
                PocketFrontend.Report("EspeakPocketCodes.codes", exception);
                throw;
            }
        }

        static string RenderMixedCode(Native native, string token, string language, string lang, string nativeLanguage, bool completeMixedNumbers)
        {
            // A hyphen or slash marks the token as compound. Its digit runs are then spoken as
            // whole numbers, not digit by digit.
            var compound = token.AsSpan().ContainsAny('-', '/');
            var parts = new List<string>();
            // An all-uppercase part that the native side approves as an acronym is spoken as that
            // word. Anything else gets the dictionary rewrite.
            string RenderLetters(string value)
                => value.All(char.IsAsciiLetterUpper) && ApprovedAcronym(native, value, nativeLanguage) is { } word
                ? word : NativeText(native, value, nativeLanguage);
            bool Render(string value)
            {
                var mask = new byte[value.Length];
                int status;
                // The classifier fills one mask byte per character. The tokens here are ASCII, so
                // characters and UTF-8 bytes line up.
                lock (Gate) status = native.Classify(value, nativeLanguage, mask, mask.Length);
                // The -3 status returns before anything is added to parts, so the caller's
                // fallback starts from an empty list.
                if (status == -3) return false;
                if (status != 0)
                    throw new InvalidOperationException($"eSpeak Pocket classification failed: status={status}, length={value.Length}.");
                var run = new StringBuilder();
                void Flush()
                {
                    if (run.Length == 0) return;
                    var part = run.ToString();
                    run.Clear();
                    if (part.All(char.IsAsciiDigit))
                    {
                        // For compounds and paragraph fallback, a digit run is spoken as a number
                        // with its whitespace collapsed to single spaces. If Number gives null,
                        // the digits stay.
                        if (compound || completeMixedNumbers)
                            parts.Add(Number(part, language) is { } number ? string.Join(' ', number.Split(' ', StringSplitOptions.RemoveEmptyEntries)) : part);
                        else
                        {
                            // Leading zeros are spoken one by one before the
                            // rest of the block.
                            var zeros = 0; while (zeros < part.Length - 1 && part[zeros] == '0') zeros++;
                            parts.AddRange(Enumerable.Repeat(lang == "nl" ? "nul" : lang == "fr" ? "zéro" : lang == "es" ? "cero" : lang == "de" ? "null" : "zero", zeros));
                            part = part[zeros..];
                            parts.Add(part.All(char.IsAsciiLetterUpper) ? RenderLetters(part) : part);
                        }
                    }
                    else parts.Add(part.All(char.IsAsciiLetterUpper) ? RenderLetters(part) : part);
                }
                for (var index = 0; index < value.Length; index++)
                {
                    var character = value[index];
                    // A hyphen only ends the current run. A slash also adds the localized word for
                    // a slash.
                    if (character is '-' or '/') { Flush(); if (character == '/') parts.Add(PocketWebAddresses.SlashWord(lang)); continue; }
                    // At the start of a compound segment, an uppercase run that fills the whole
                    // segment and is an approved acronym is emitted as one word. index then jumps
                    // to the end of that run.
                    if (compound && (index == 0 || value[index - 1] is '-' or '/'))
                    {
                        var end = index; while (end < value.Length && char.IsAsciiLetterUpper(value[end])) end++;
                        if (end > index && (end == value.Length || value[end] is '-' or '/') && ApprovedAcronym(native, value[index..end], nativeLanguage) is { } lexicalWord)
                        {
                            Flush(); parts.Add(lexicalWord); index = end - 1; continue;
                        }
                    }
                    // A character whose mask has bit 1 set, if it is a letter, is spoken alone
                    // through the lowercase-letter rewrite. Bit 128 only starts a new run at that
                    // character.
                    if ((mask[index] & 1) != 0 && char.IsAsciiLetter(character))
                    {
                        Flush();
                        parts.Add(NativeText(native, char.ToLowerInvariant(character).ToString(), nativeLanguage));
                    }
                    else if ((mask[index] & 128) != 0)
                    {
                        Flush();
                        run.Append(character);
                    }
                    else
                        run.Append(character);
                }
                Flush();
                return true;
            }
            if (!Render(token))
            {
                // If classification is unavailable, a non-compound token is returned unchanged. A
                // compound is split at its separators and each part is rendered on its own.
                // "AB-12/C" gives the rendering of AB, the number 12, the slash word and the
                // rendering of C.
                if (!compound) return token;
                var start = 0;
                for (var position = 0; position <= token.Length; position++)
                {
                    if (position < token.Length && token[position] is not '-' and not '/') continue;
                    var part = token[start..position];
                    // Digits-only parts are spoken as numbers, or kept as written when Number
                    // gives null. Letters-only parts go through RenderLetters. Mixed parts are
                    // classified again, and left as written if that also fails.
                    if (part.All(char.IsAsciiDigit)) parts.Add(Number(part, language) ?? part);
                    else if (part.All(char.IsAsciiLetter)) parts.Add(RenderLetters(part));
                    else if (!Render(part)) parts.Add(part);
                    if (position < token.Length && token[position] == '/')
                        parts.Add(PocketWebAddresses.SlashWord(lang));
                    start = position + 1;
                }
            }
            // The parts are joined with single spaces.
            return string.Join(' ', parts);
        }
    }
}
