/*
 * Loads per-language acronym profiles once from an embedded JSON resource, then answers whether a
 * key is spelled letter by letter or read as an ordinary word, and how a letter is spoken. The
 * first lookup triggers the load, so a missing or malformed resource throws there. Italian never
 * reads the profiles and uses a fixed letter table instead.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Espeak.PocketTts
{
	internal static class AcronymProfiles
	{
		/// <summary>
		/// Load runs on first access to Value; with the default Lazy mode, an exception it throws
		/// is cached and rethrown on later accesses.
		/// </summary>
		internal static readonly Lazy<FrozenDictionary<string, Profile>> Profiles = new Lazy<FrozenDictionary<string, Profile>>(Load);

		/// <summary>
		/// Indexed by letter minus 'A', so the 26 entries must stay in alphabet order.
		/// </summary>
		internal static readonly string[] ItalianLetterNames =
		{
			"a", "bi", "ci", "di", "e", "effe", "gi", "acca", "i", "i lunga", "cappa", "elle", "emme",
			"enne", "o", "pi", "cu", "erre", "esse", "ti", "u", "vu", "doppia vu", "ics", "ipsilon", "zeta"
		};

		internal static bool IsSpelled(string language, string key)
		{
			// Italian returns false before Profiles is read; any other language absent from the
			// profiles throws on the indexer.
			return language != "it" && Profiles.Value[language].Spelled.Contains(key);
		}

		internal static bool IsOrdinaryWord(string language, string key)
		{
			return language != "it" && Profiles.Value[language].OrdinaryWords.Contains(key);
		}

		internal static string LetterName(char letter, string lang, string locale)
		{
			if (lang == "it")
			{
				// Expects an uppercase A–Z letter: 'C' gives index 2, "ci".
				return ItalianLetterNames[letter - 'A'];
			}
			Profile profile = Profiles.Value[lang];
			// A locale variant wins, then the language's base name, then the character itself;
			// locale matching ignores case.
			return profile.Variants.GetValueOrDefault(locale)?.GetValueOrDefault(letter)
				?? profile.Letters.GetValueOrDefault(letter)
				?? letter.ToString();
		}

		private static FrozenDictionary<string, Profile> Load()
		{
			static FrozenDictionary<char, string> ReadLetters(JsonElement value)
			{
				// Single() throws unless each key is exactly one character.
				return value.EnumerateObject().ToFrozenDictionary(p => p.Name.Single(), p => p.Value.GetString());
			}

			using Stream stream = typeof(AcronymProfiles).Assembly.GetManifestResourceStream("Leggio.SpeechAliases.json")
				?? throw new InvalidDataException("Speech acronym profiles missing.");
			using JsonDocument document = JsonDocument.Parse(stream);
			if (document.RootElement.GetProperty("revision").GetInt32() != 1)
			{
				throw new InvalidDataException("Unsupported acronym profile revision.");
			}
			Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);
			foreach (JsonProperty language in document.RootElement.GetProperty("languages").EnumerateObject())
			{
				JsonElement entry = language.Value;
				FrozenDictionary<char, string> letters = ReadLetters(entry.GetProperty("letters"));
				// Every letter A–Z needs a base name so the fallback in LetterName ends there;
				// variants may be partial.
				if (!"ABCDEFGHIJKLMNOPQRSTUVWXYZ".All(letters.ContainsKey))
				{
					throw new InvalidDataException("Incomplete acronym alphabet: " + language.Name);
				}
				Dictionary<string, FrozenDictionary<char, string>> variants = new Dictionary<string, FrozenDictionary<char, string>>(StringComparer.OrdinalIgnoreCase);
				foreach (JsonProperty variant in entry.GetProperty("letterVariants").EnumerateObject())
				{
					variants[variant.Name] = ReadLetters(variant.Value);
				}
				profiles[language.Name] = new Profile(
					entry.GetProperty("acronyms").EnumerateObject().ToFrozenDictionary(p => p.Name, p => p.Value.GetString(), StringComparer.Ordinal),
					entry.GetProperty("spelled").EnumerateArray().Select(e => e.GetString()).ToFrozenSet(StringComparer.Ordinal),
					entry.GetProperty("ordinaryWords").EnumerateArray().Select(e => e.GetString()).ToFrozenSet(StringComparer.Ordinal),
					letters,
					variants.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase));
			}
			// Language codes match case-sensitively, unlike locale variants.
			return profiles.ToFrozenDictionary(StringComparer.Ordinal);
		}

		internal sealed record Profile(
			FrozenDictionary<string, string> Words,
			FrozenSet<string> Spelled,
			FrozenSet<string> OrdinaryWords,
			FrozenDictionary<char, string> Letters,
			FrozenDictionary<string, FrozenDictionary<char, string>> Variants);
	}
}
