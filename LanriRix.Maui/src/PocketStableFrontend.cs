/*
 * Adds per-language punctuation replacements to the caller's dictionary and overwrites existing
 * keys. A bundle with no language, or an unlisted one, adds nothing.
 */
using System.Text.Json;

namespace LanriRix.Maui;

internal static class PocketStableFrontend {
	internal static void Apply(Dictionary<string, string> replacements, JsonElement bundle) {
		if (!bundle.TryGetProperty("language", out var language)) return;
		switch (language.GetString()) {
			case "en": replacements["’"] = "'"; replacements["‘"] = "'"; break;
			case "it": case "fr": case "es": case "pt": replacements["–"] = ","; break;
			case "de": replacements["–"] = ","; replacements["—"] = ","; break;
			case "nl": replacements["–"] = ","; break;
		}
	}
}
